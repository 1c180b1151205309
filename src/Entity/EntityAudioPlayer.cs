/*
 * Plays one-shot sounds at this entity through AudioManager. Each path is prefixed with _basePath
 * and a slash, so "Hit" under "Player" becomes "Player/Hit". Null or empty paths are ignored.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Serialization;
using WebSocketSharp;

namespace Obriren.Entity
{
    [DisallowMultipleComponent]
    public class EntityAudioPlayer : MonoBehaviour
    {
        [SerializeField] private string _basePath;

        public void PlaySound(string path)
        {
            if (path.IsNullOrEmpty())
            {
                return;
            }

            AudioManager.Instance.PlayOneShot(_basePath + "/" + path, gameObject);
        }
    }
}
