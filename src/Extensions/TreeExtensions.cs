/*
 * Turns a flat list into nested TreeNode objects. Items are grouped once by parent id, and then
 * the tree is grown recursively from the root parent id. Roots get level 0 and each generation
 * below adds one. Flatten walks the result back into a list in pre-order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyleZo.Core.Extensions;

/// <summary>
/// 树形结构节点 — 递归关联父子关系，支持深度无限的树构建
/// </summary>
/// <typeparam name="T">节点数据类型</typeparam>
public class TreeNode<T>(T item, int level = 0)
{
    public T Item { get; } = item;
    public List<TreeNode<T>> Children { get; } = [];
    public int Level { get; } = level;
    public bool HasChildren => Children.Count > 0;
    public bool IsLeaf => Children.Count == 0;
}

/// <summary>
/// 树形结构构建扩展方法 — 将父子关系列表构建为层级树
/// </summary>
public static class TreeExtensions
{
    /// <summary>
    /// 将扁平列表构建为树形结构
    /// </summary>
    /// <typeparam name="T">节点数据类型</typeparam>
    /// <typeparam name="TKey">ID 类型</typeparam>
    /// <param name="source">扁平列表</param>
    /// <param name="idSelector">ID 选择器</param>
    /// <param name="parentIdSelector">父级 ID 选择器</param>
    /// <param name="rootParentId">根节点父级 ID（默认 0）</param>
    /// <returns>树形结构根节点集合</returns>
    public static List<TreeNode<T>> ToTree<T, TKey>(
        this IEnumerable<T> source,
        Func<T, TKey> idSelector,
        Func<T, TKey> parentIdSelector,
        TKey rootParentId = default)
        where TKey : struct, IEquatable<TKey>
    {
        var items = source.ToList();
        // The lookup returns an empty sequence for an id with no children, and that empty result
        // is what ends the recursion at the leaves.
        var lookup = items.ToLookup(parentIdSelector);

        List<TreeNode<T>> BuildChildren(TKey parentId, int level)
        {
            var list = new List<TreeNode<T>>();
            // Parent ids must not form a cycle below the root, because a cycle would recurse
            // without end; items whose parent is neither the root id nor reachable from it never
            // appear in the result.
            foreach (var item in lookup[parentId])
            {
                var node = new TreeNode<T>(item, level);
                var childId = idSelector(item);
                var children = BuildChildren(childId, level + 1);
                node.Children.AddRange(children);
                list.Add(node);
            }
            return list;
        }

        // 从根节点开始递归构建
        var roots = lookup[rootParentId].ToList();
        // For example, with a root parent id of 0 and items (id 1, parent 0), (2, 1) and (3, 2),
        // the result is 1 at level 0 holding 2 at level 1, which holds 3 at level 2.
        return roots.Select(item =>
        {
            var node = new TreeNode<T>(item);
            var childId = idSelector(item);
            node.Children.AddRange(BuildChildren(childId, 1));
            return node;
        }).ToList();
    }

    /// <summary>
    /// 将树形结构扁平化为列表（先序遍历）
    /// </summary>
    public static List<TreeNode<T>> Flatten<T>(this IEnumerable<TreeNode<T>> tree)
    {
        var result = new List<TreeNode<T>>();
        foreach (var node in tree)
        {
            // Each parent is added before its subtree, and siblings keep their original list
            // order.
            result.Add(node);
            result.AddRange(Flatten(node.Children));
        }
        return result;
    }
}
