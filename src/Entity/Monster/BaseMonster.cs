using System.Runtime.CompilerServices;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace Obriren.Entity.Monster
{
    /// <summary>Non-generic counterpart</summary>
    [RequireComponent(typeof(NetworkRigidbody))]
    public abstract class BaseMonster : BaseMonster<MonsterProfile> { }
}
