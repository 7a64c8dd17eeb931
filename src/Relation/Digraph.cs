/*
 * Builds a directed graph over the rules of a clearing solution, one node per rule, and finds
 * where walks over it should begin or end. The constructor makes each node reachable both by rule
 * Id and by form Id. It then asks FormRelation for each rule's upstream and downstream forms and
 * links the nodes of forms that are also in the solution. GetHeadNodes and GetTailNodes start from
 * the nodes still flagged head or tail, walk child or parent links depth first, and add nodes that
 * close a loop, so a cycle with no flagged node still gets starting points.
 */
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Rule;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution;
using Kingdee.BOS.App.Core.OperationFlow.BusinessOpSrv;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Relation
{
    /// <summary>
    /// 关系图
    /// </summary>
    internal class Digraph
    {
        /// <summary>
        /// 节点集合（节点名：RuleId）
        /// </summary>
        private Dictionary<int, DigraphNode> _formNodeDic = new Dictionary<int, DigraphNode>();
        public Dictionary<int, DigraphNode> FormNodeDic => _formNodeDic;
        /// <summary>
        /// 节点集合（节点名：单据Id）
        /// </summary>
        private Dictionary<string, DigraphNode> _formNode = new Dictionary<string, DigraphNode>();
        public Dictionary<string, DigraphNode> FormNode => _formNode;

        private Context _ctx;
        
        private ClearSolution _solution;

        private HashSet<string> _scatteredFormIds;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ctx"></param>
        public Digraph(Context ctx, ClearSolution solution)
        {
            _ctx = ctx;
            _solution = solution;
            // All nodes exist before any link is added, so every form named by a relation can be
            // looked up whatever the rule order.
            foreach (ClearRule item in solution.Rules)
            {
                DigraphNode digraphRoot = new DigraphNode(item);
                _formNodeDic.Add(Convert.ToInt32(item.RuleDobj["Id"]), digraphRoot);
                _formNode.Add(item.RuleDobj["FObjectTypeId_Id"] as string, digraphRoot);
            }

            foreach (var ruleId in _formNodeDic.Keys)
            {
                // Forms outside the solution are skipped by the TryGetValue checks below, but the
                // indexer on relation.FormId needs the form read for this rule to be a key of
                // _formNode.
                FormRelation relation = new FormRelation(ctx, ruleId);
                // Each downstream document in the solution gets this form as a parent, and this form
                // stops being a tail.
                foreach (var childFormId in relation.ChildForms)
                {
                    if (_formNode.TryGetValue(childFormId, out DigraphNode childNode))
                    {
                        if (childFormId.Equals(relation.FormId))
                        {
                            // 自环
                            _formNode[childFormId].IsSelfLoop = true;
                        }
                        else
                        {
                            // Only the child's parent set gains an edge here; ChildNodes is filled
                            // only by the upstream loop below, so the two link sets need not
                            // mirror each other.
                            _formNode[childFormId].AddParentNode(_formNode[relation.FormId]);
                            _formNode[relation.FormId].IsTail = false;
                        }
                    }
                }
                
                foreach(var parentFormId in relation.ParentForms)
                {
                    if (_formNode.TryGetValue(parentFormId, out DigraphNode parentNode))
                    {
                        if (parentFormId.Equals(relation.FormId))
                        {
                            // 自环
                            _formNode[parentFormId].IsSelfLoop = true;
                        }
                        else
                        {
                            _formNode[parentFormId].AddChildNode(_formNode[relation.FormId]);
                            // IsHead is cleared only by the rule's own upstream list, and IsTail
                            // only by its own downstream list.
                            _formNode[relation.FormId].IsHead = false;
                        }
                    }
                }
            }
        }

        public HashSet<DigraphNode> GetHeadNodes()
        {
            // Example: if X and Y each list the other as upstream, neither stays a head; the
            // second pass below walks from X, where Y finds its child X already visited and is
            // added, then from Y, where X is added.
            HashSet<DigraphNode> headNodes = new HashSet<DigraphNode>();
            // 获取主根节点（顶级单据）
            foreach (var node in _formNodeDic.Values)
            {
                if (node.IsHeadNode())
                {
                    headNodes.Add(node);
                }
            }

            HashSet<DigraphNode> firNode = new HashSet<DigraphNode>();
            // A copy is walked, since GetLoopHead adds the roots of loops to headNodes.
            foreach (DigraphNode node in headNodes.ToList())
            {
                HashSet<DigraphNode> visitedNodes = new HashSet<DigraphNode>();
                GetLoopHead(ref headNodes, ref visitedNodes, node);
                AddHash(ref firNode, visitedNodes);
            }
            // Nodes that no walk from a head reached, such as members of a cycle with no head
            // above it.
            HashSet<DigraphNode> secNode = CutHash(_formNodeDic, firNode);
            foreach (DigraphNode node in secNode)
            {
                // A fresh visited set per start means each unreached node is walked as its own
                // start.
                HashSet<DigraphNode> visitedNodes = new HashSet<DigraphNode>();
                GetLoopHead(ref headNodes, ref visitedNodes, node);
            }

            return headNodes;
        }

        public HashSet<DigraphNode> GetTailNodes()
        {
            // Mirrors GetHeadNodes over parent links: starts from nodes flagged tail, then walks
            // from every node no tail walk reached.
            HashSet<DigraphNode> tailNodes = new HashSet<DigraphNode>();
            // 获取尾节点（末级单据）
            foreach (var node in _formNodeDic.Values)
            {
                if (node.IsTailNode())
                {
                    tailNodes.Add(node);
                }
            }

            HashSet<DigraphNode> firNode = new HashSet<DigraphNode>();
            foreach (DigraphNode node in tailNodes.ToList())
            {
                HashSet<DigraphNode> visitedNodes = new HashSet<DigraphNode>();
                GetLoopTail(ref tailNodes, ref visitedNodes, node);
                AddHash(ref firNode, visitedNodes);
            }
            HashSet<DigraphNode> secNode = CutHash(_formNodeDic, firNode);
            foreach (DigraphNode node in secNode)
            {
                HashSet<DigraphNode> visitedNodes = new HashSet<DigraphNode>();
                GetLoopTail(ref tailNodes, ref visitedNodes, node);
            }

            return tailNodes;
        }

        /// <summary>
        /// Returns the dictionary's nodes that are not in the given set; an empty set gives every
        /// node.
        /// </summary>
        private HashSet<DigraphNode> CutHash(Dictionary<int, DigraphNode> nodes, HashSet<DigraphNode> node)
        {
            HashSet<DigraphNode> tail = new HashSet<DigraphNode>();
            foreach (DigraphNode tn in nodes.Values)
            {
                if (!node.Contains(tn))
                {
                    tail.Add(tn);
                }
            }
            return tail;
        }

        private void AddHash(ref HashSet<DigraphNode> nodes, HashSet<DigraphNode> node)
        {
            foreach(DigraphNode item in node)
            {
                nodes.Add(item);
            }
        }

        /// <summary>
        /// 获取环状图的根节点，即后续所蕴含的节点并不包括根节点
        /// </summary>
        /// <param name="loopNode"></param>
        /// <param name="curNode"></param>
        private void GetLoopHead(ref HashSet<DigraphNode> loopNode, ref HashSet<DigraphNode> visitedNodes, DigraphNode curNode)
        {
            // The visited set is shared across the whole walk from one start, so it holds every
            // node seen so far, not only the current path. Example: A has children B and C, and C
            // has child B; if B is walked before C, C finds B visited and is added as a root.
            if (visitedNodes.Contains(curNode)) {
                // 避免重复的

                return;
            }
            visitedNodes.Add(curNode);
            // A childless node ends the branch, but it stays marked visited, so a later node
            // pointing to it is still added.
            if (curNode.ChildNodes == null)
            {
                return;
            }

            // A child already walked can close a loop; this node is then taken as one of its roots.
            foreach (DigraphNode item in visitedNodes)
            {
                if (curNode.ChildNodes.Contains(item))
                {
                    loopNode.Add(curNode);
                }
            }

            foreach (var item in curNode.ChildNodes)
            {
                GetLoopHead(ref loopNode, ref visitedNodes, item);
            }
 
        }

        private void GetLoopTail(ref HashSet<DigraphNode> loopNode, ref HashSet<DigraphNode> visitedNodes, DigraphNode curNode)
        {
            // Same walk as GetLoopHead over ParentNodes: a node whose parent was already seen from
            // this start is added to the tail set.
            if (visitedNodes.Contains(curNode)) {
                // 避免重复的

                return;
            }
            visitedNodes.Add(curNode);
            if (curNode.ParentNodes == null)
            {
                return;
            }

            foreach (DigraphNode item in visitedNodes)
            {
                if (curNode.ParentNodes.Contains(item))
                {
                    loopNode.Add(curNode);
                }
            }

            foreach (var item in curNode.ParentNodes)
            {
                GetLoopTail(ref loopNode, ref visitedNodes, item);
            }
 
        }
        /// <summary>
        /// Reads the rule ids on a clearing plan's rows for the given plan Id; the set is empty
        /// when no row matches.
        /// </summary>
        private HashSet<int> GetClearRuleIds(long solutionId) {
            HashSet<int> hashSet = new HashSet<int>();
            string selectSql = " select FCLEARRULEBILL from T_BAS_CLEARPLANBILL where FID=@FID ";
            List<SqlParam> ps = new List<SqlParam>() {
                new SqlParam("@FID",KDDbType.Int32,solutionId)
            };
            IDataReader idr = DBUtils.ExecuteReader(_ctx, selectSql, ps);
            using (idr) {
                while (idr.Read()) {
                    hashSet.Add(Convert.ToInt32(idr["FCLEARRULEBILL"]));
                }
            }
            return hashSet;
        }
    }
}
