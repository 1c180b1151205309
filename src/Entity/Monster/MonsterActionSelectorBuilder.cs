/*
 * Provides fluent builders for trees of monster action selector nodes. A multiple selector chooses
 * among its child nodes with a caller-supplied int function, a rotation selector takes a starting
 * index, and a condition node branches on a predicate. Leaves are named action nodes made by
 * WithAction. Each builder collects its children through chained calls that return the same
 * builder, and checks them only when Build is called, throwing if a required part is missing.
 * Every entry point has a form fixed to IMonster and a generic form for a concrete monster type.
 */
using System;
using System.Collections.Generic;
 
namespace Obriren.Entity.Monster {
    public static class MonsterActionSelectorBuilder {
        /// <summary>
        /// Children are kept in the order they are added; the selector function receives the
        /// monster and returns an int that the built node uses to choose a child.
        /// </summary>
        public sealed class MultipleSelectorNodeBuilder<TMonster> : IMonsterSelectorNodeBuilder<TMonster, MonsterActionMultipleSelectorNode<TMonster>> where TMonster : IMonster {
            public MultipleSelectorNodeBuilder<TMonster> AddAction(IMonsterActionSelectorNode<TMonster> node) {
                _nodes.Add(node);
                return this;
            }
 
            public MultipleSelectorNodeBuilder<TMonster> SetSelector(Func<TMonster, int> selector) {
                _selector = selector;
                return this;
            }
 
            /// <summary>
            /// Throws NullReferenceException if SetSelector was never called and
            /// InvalidOperationException if no child was added.
            /// </summary>
            public MonsterActionMultipleSelectorNode<TMonster> Build() {
                if (_selector == null) {
                    throw new NullReferenceException("Selector is missing");
                }
                if (_nodes.Count == 0) {
                    throw new InvalidOperationException($"No actions registered in the selector node");
                }
                
                return new MonsterActionMultipleSelectorNode<TMonster>(_selector, _nodes);
            }
 
            private readonly List<IMonsterActionSelectorNode<TMonster>> _nodes = new List<IMonsterActionSelectorNode<TMonster>>();
            
            private Func<TMonster, int> _selector;
        }
 
        public sealed class RotationSelectorNodeBuilder<TMonster> : IMonsterSelectorNodeBuilder<TMonster, MonsterActionRotationSelectorNode<TMonster>> where TMonster : IMonster {
            public RotationSelectorNodeBuilder<TMonster> AddAction(IMonsterActionSelectorNode<TMonster> node) {
                _nodes.Add(node);
                return this;
            }
 
            /// <summary>
            /// Without this call the start index stays 0.
            /// </summary>
            public RotationSelectorNodeBuilder<TMonster> SetStart(int start) {
                _start = start;
                return this;
            }
 
            public MonsterActionRotationSelectorNode<TMonster> Build() {
                // The start index must point at an added child: with two children, 0 and 1 pass,
                // while -1 and 2 throw.
                if (_start < 0 || _start >= _nodes.Count) {
                    throw new ArgumentOutOfRangeException("_start", $"Cannot start rotation out of range: {_start}");
                }
                if (_nodes.Count == 0) {
                    throw new InvalidOperationException($"No actions registered in the selector node");
                }
                
                return new MonsterActionRotationSelectorNode<TMonster>(_nodes, _start);
            }
 
            private readonly List<IMonsterActionSelectorNode<TMonster>> _nodes = new List<IMonsterActionSelectorNode<TMonster>>();
            
            private int _start;
        }
 
        public sealed class ConditionNodeBuilder<TMonster> where TMonster : IMonster {
            public ConditionNodeBuilder<TMonster> WithTrue(IMonsterActionSelectorNode<TMonster> trueNode) {
                _trueNode = trueNode;
                return this;
            }
 
            public ConditionNodeBuilder<TMonster> WithFalse(IMonsterActionSelectorNode<TMonster> falseNode) {
                _falseNode = falseNode;
                return this;
            }
 
            /// <summary>
            /// The predicate is given here rather than through a setter; both branches must be set
            /// first, or a NullReferenceException names the missing one.
            /// </summary>
            public MonsterActionConditionNode<TMonster> Build(Predicate<TMonster> predicate) {
                if (_trueNode == null) {
                    throw new NullReferenceException("True node is missing");
                }
                if (_falseNode == null) {
                    throw new NullReferenceException("False node is missing");
                }
                
                return new MonsterActionConditionNode<TMonster>(predicate, _trueNode, _falseNode);
            }
 
            private IMonsterActionSelectorNode<TMonster> _trueNode;
            private IMonsterActionSelectorNode<TMonster> _falseNode;
        }
 
        /// <summary>
        /// Untyped entry point whose nodes work on IMonster.
        /// </summary>
        public static MultipleSelectorNodeBuilder<IMonster> WithMultipleSelector() {
            return new MultipleSelectorNodeBuilder<IMonster>();
        }
 
        public static MultipleSelectorNodeBuilder<TMonster> WithMultipleSelector<TMonster>() where TMonster : IMonster {
            return new MultipleSelectorNodeBuilder<TMonster>();
        }
 
        public static RotationSelectorNodeBuilder<IMonster> WithRotationSelector() {
            return new RotationSelectorNodeBuilder<IMonster>();
        }
 
        public static RotationSelectorNodeBuilder<TMonster> WithRotationSelector<TMonster>() where TMonster : IMonster {
            return new RotationSelectorNodeBuilder<TMonster>();
        }
 
        public static ConditionNodeBuilder<IMonster> WithCondition() {
            return new ConditionNodeBuilder<IMonster>();
        }
 
        public static ConditionNodeBuilder<TMonster> WithCondition<TMonster>() where TMonster : IMonster {
            return new ConditionNodeBuilder<TMonster>();
        }
 
        /// <summary>
        /// Leaf that refers to an action by name; the name must match the one an action registers,
        /// such as "ATTACK1".
        /// </summary>
        public static MonsterActionNode<IMonster> WithAction(string actionName) {
            return new MonsterActionNode<IMonster>(actionName);
        }
 
        public static MonsterActionNode<TMonster> WithAction<TMonster>(string actionName) where TMonster : IMonster {
            return new MonsterActionNode<TMonster>(actionName);
        }
    }
}
