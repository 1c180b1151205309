/*
 * A small tree of selector nodes that picks a monster action. Branch nodes choose a child by
 * index, by turn or by a predicate, and leaf nodes look the action up on the monster by name. Each
 * GetAction call walks from the root down to one leaf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obriren.Utility;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity.Monster
{
    public class MonsterActionMultipleSelectorNode<TMonster> : IMonsterActionSelectorNode<TMonster> where TMonster : IMonster
    {
        private readonly Func<TMonster, int> _selector;
        private readonly List<IMonsterActionSelectorNode<TMonster>> _nodes;

        /// <summary>
        /// Keeps the caller's list itself, so later changes to that list change the choices; the
        /// other constructor builds a new list with ToList.
        /// </summary>
        public MonsterActionMultipleSelectorNode(Func<TMonster, int> selector, List<IMonsterActionSelectorNode<TMonster>> nodes)
        {
            _selector = selector;
            _nodes = nodes;
        }

        public MonsterActionMultipleSelectorNode(Func<TMonster, int> selector, IEnumerable<IMonsterActionSelectorNode<TMonster>> nodes)
        {
            _selector = selector;
            _nodes = nodes.ToList();
        }

        /// <summary>
        /// The selector must return a valid index, 0 to 2 for three children; anything else makes
        /// the List indexer throw.
        /// </summary>
        public IMonsterAction GetAction(TMonster entity)
        {
            return _nodes[_selector(entity)].GetAction(entity);
        }
    }

    public class MonsterActionRotationSelectorNode<TMonster> : IMonsterActionSelectorNode<TMonster> where TMonster : IMonster
    {
        private readonly List<IMonsterActionSelectorNode<TMonster>> _nodes;
        /// <summary>
        /// Index of the next child to use; it must start within the list.
        /// </summary>
        private int _rotation;

        public MonsterActionRotationSelectorNode(List<IMonsterActionSelectorNode<TMonster>> nodes, int rotation)
        {
            _nodes = nodes;
            _rotation = rotation;
        }

        /// <summary>
        /// Returns the current child and then advances with wrap-around: three nodes starting at 1
        /// give 1, 2, 0, 1. An empty list makes the modulo divide by zero.
        /// </summary>
        public IMonsterAction GetAction(TMonster entity)
        {
            var rotation = (_rotation + 1) % _nodes.Count;
            var node = _nodes[_rotation];
            _rotation = rotation;
            return node.GetAction(entity);
        }
    }

    public class MonsterActionConditionNode<TMonster> : IMonsterActionSelectorNode<TMonster> where TMonster : IMonster
    {
        private readonly Predicate<TMonster> _predicate;
        private readonly IMonsterActionSelectorNode<TMonster> _trueNode;
        private readonly IMonsterActionSelectorNode<TMonster> _falseNode;

        public MonsterActionConditionNode(Predicate<TMonster> predicate, IMonsterActionSelectorNode<TMonster> trueNode, IMonsterActionSelectorNode<TMonster> falseNode)
        {
            _predicate = predicate;
            _trueNode = trueNode;
            _falseNode = falseNode;
        }

        public IMonsterAction GetAction(TMonster entity)
        {
            return (_predicate(entity) ? _trueNode : _falseNode).GetAction(entity);
        }
    }

    public class MonsterActionNode<TMonster> : IMonsterActionSelectorNode<TMonster> where TMonster : IMonster
    {
        private readonly string _actionName;

        public MonsterActionNode(string actionName)
        {
            _actionName = actionName;
        }

        /// <summary>
        /// The name is resolved on each call, not when the tree is built.
        /// </summary>
        public IMonsterAction GetAction(TMonster entity)
        {
            return entity.GetAction(_actionName);
        }
    }

 

  
}
