/*
 * Holds one clearing rule as a graph node, with its parent and child links and three flags.
 * Digraph creates each node, fills the links through AddParentNode and AddChildNode, and clears
 * IsHead or IsTail as it finds upstream or downstream forms. GetElderNodes and GetJuniorNodes
 * collect every ancestor or descendant recursively, passing one visited set down so that each node
 * is expanded once.
 */
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Rule;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceHelper;
using System.Collections.Generic;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Relation
{
    /// <summary>
    /// 图节点
    /// </summary>
    internal class DigraphNode
    {
        /// <summary>
        /// 是否是尾节点
        /// </summary>
        private bool _isTail = true;
        /// <summary>
        /// Starts true and is set false by Digraph once the rule lists a downstream form that is in
        /// the solution.
        /// </summary>
        public bool IsTail
        {
            get => _isTail;
            set { _isTail = value; }
        }
        /// <summary>
        /// 是否头节点
        /// </summary>
        private bool _isHead = true;
        /// <summary>
        /// Starts true and is set false by Digraph once the rule lists an upstream form that is in
        /// the solution.
        /// </summary>
        public bool IsHead
        {
            get => _isHead;
            set { _isHead = value;}
        }

        /// <summary>
        /// 是否自环
        /// </summary>
        private bool _isSelfLoop = false;
        public bool IsSelfLoop
        {
            get => _isSelfLoop;
            set { _isSelfLoop = value; }
        }

        /// <summary>
        /// 当前节点的规则
        /// </summary>
        private ClearRule _rule;
        public ClearRule Rule
        {
            get => _rule;
            set { _rule = value; } }

        /// <summary>
        /// 父节点
        /// </summary>
        private HashSet<DigraphNode> _parentNodes;
        /// <summary>
        /// Stays null until the first AddParentNode call, so readers must check for null, as
        /// Digraph's walks do; ChildNodes behaves the same way.
        /// </summary>
        public HashSet<DigraphNode> ParentNodes
        {
            get => _parentNodes;
            set { _parentNodes = value;}
        }

        /// <summary>
        /// 子节点
        /// </summary>
        private HashSet<DigraphNode> _childNodes;
        public HashSet<DigraphNode> ChildNodes
        {
            get => _childNodes;
            set { _childNodes = value;}
        }

        private enum Relation { 
            Parent, 
            Child 
        }

        public DigraphNode(ClearRule rule)
        {
            _rule= rule;
        }

        /// <summary>
        /// Creates the set on first use; adding a node that is already there has no effect.
        /// </summary>
        public void AddChildNode(DigraphNode digraphNode)
        {
            if (_childNodes == null)
            {
                _childNodes = new HashSet<DigraphNode>();
            }
            _childNodes.Add(digraphNode);
        }

        public void AddParentNode(DigraphNode digraphNode)
        {
            if (_parentNodes == null)
            {
                _parentNodes = new HashSet<DigraphNode>();
            }
            _parentNodes.Add(digraphNode);
        }

        /// <summary>
        /// Returns all ancestors, excluding this node unless it is its own ancestor. Nodes already
        /// walked are passed down in visited and walked once, so a cycle among parents ends.
        /// </summary>
        public HashSet<DigraphNode> GetElderNodes(HashSet<DigraphNode> visited = null)
        {
            // Example: A and B each have the other as parent. B's call adds A, then A's call adds
            // B and recurses into B, where visited.Add fails and an empty set returns; B's result
            // is {A, B}.
            HashSet<DigraphNode> elderHashSet = new HashSet<DigraphNode>();
            HashSet<DigraphNode> curNodes = ParentNodes;
            visited = visited ?? new HashSet<DigraphNode>();
            // A node with no parents returns before it is marked visited; it has nothing to
            // expand, so this changes no result.
            if (curNodes == null || !visited.Add(this)) {
                return elderHashSet;
            }
            AddAll(curNodes, ref elderHashSet);
            foreach (var per in curNodes)
            {
               AddAll(per.GetElderNodes(visited), ref elderHashSet);
            }
            return elderHashSet;
        }

        /// <summary>
        /// Returns all descendants; as with GetElderNodes, each node is walked once.
        /// </summary>
        public HashSet<DigraphNode> GetJuniorNodes(HashSet<DigraphNode> visited = null)
        {
            HashSet<DigraphNode> juniorHashSet = new HashSet<DigraphNode>();
            HashSet<DigraphNode> curNodes = ChildNodes;
            visited = visited ?? new HashSet<DigraphNode>();
            if (curNodes == null || !visited.Add(this)) {
                return juniorHashSet;
            }
            AddAll(curNodes, ref juniorHashSet);
            foreach (var sucs in curNodes)
            {
                AddAll(sucs.GetJuniorNodes(visited), ref juniorHashSet);
            }
            return juniorHashSet;
        }

        /// <summary>
        ///  是否头节点
        /// </summary>
        /// <returns></returns>
        public bool IsHeadNode()
        {
            // Returns the flag that Digraph leaves set on rules with no upstream form in the
            // solution.
            if (_isHead)
            {
                return true;
            }
            return false;
        }

        public bool IsTailNode()
        {
            if (_isTail)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds each node of aNodes to bNodes; both sets must be non-null.
        /// </summary>
        private void AddAll(HashSet<DigraphNode> aNodes, ref HashSet<DigraphNode> bNodes)
        {
            foreach (var item in aNodes)
            {
                bNodes.Add(item);
            }
        }
    }
}
