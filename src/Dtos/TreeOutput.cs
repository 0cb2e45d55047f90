/*
 * Models a tree node keyed by a struct ID and builds such trees from flat TreeItem records.
 * FromList indexes items by ID, links each node into its parent's Children, then runs a
 * depth-first check that throws on cycles or excess depth before returning the roots. Flatten,
 * GetDescendantCount, GetDepth and FindById all recurse through Children.
 */
namespace SyleZo.Core.Dtos;

/// <summary>
/// 树形输出结构（统一版本）
/// </summary>
/// <typeparam name="T">ID类型</typeparam>
public class TreeOutput<T> where T : struct
{
    /// <summary>
    /// ID
    /// </summary>
    public T Id { get; init; }

    /// <summary>
    /// 名称
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// 父级ID
    /// </summary>
    public T? ParentId { get; init; }

    /// <summary>
    /// 是否为叶子节点（无子节点）
    /// </summary>
    public bool IsLeaf => Children.Count == 0;

    /// <summary>
    /// 是否有子节点
    /// </summary>
    public bool HasChildren => Children.Count > 0;

    /// <summary>
    /// 是否为根节点
    /// </summary>
    public bool IsRoot => !ParentId.HasValue;

    /// <summary>
    /// 子节点
    /// </summary>
    public List<TreeOutput<T>> Children { get; init; } = [];

    /// <summary>
    /// 创建树形节点
    /// </summary>
    public static TreeOutput<T> Create(T id, string name, T? parentId = null, List<TreeOutput<T>>? children = null)
    {
        // A null children argument becomes an empty list, so IsLeaf, HasChildren and the recursive
        // methods never meet a null Children.
        return new TreeOutput<T>
        {
            Id = id,
            Name = name,
            ParentId = parentId,
            Children = children ?? []
        };
    }

    /// <summary>
    /// 从平铺数据生成树形结构
    /// </summary>
    /// <param name="items">树形项目列表</param>
    /// <param name="rootParentId">根节点的父级ID（默认为null）</param>
    /// <param name="maxDepth">最大允许深度（默认100，防止循环引用）</param>
    /// <returns>树形节点列表</returns>
    /// <exception cref="InvalidOperationException">检测到重复ID或循环引用时抛出</exception>
    public static List<TreeOutput<T>> FromList(
        IEnumerable<TreeItem<T>> items,
        T? rootParentId = null,
        int maxDepth = 100)
    {
        var itemList = items.ToList();
        var nodeMap = new Dictionary<T, TreeOutput<T>>();
        var orphanCount = 0;

        // 1. 创建所有节点，检测重复ID
        var duplicateCount = 0;
        foreach (var item in itemList)
        {
            // The first item with an ID wins and each later copy is counted; for IDs A, A, A the
            // count is 2, thrown only after the whole list is scanned.
            if (nodeMap.ContainsKey(item.Id))
            {
                duplicateCount++;
                continue;
            }

            nodeMap[item.Id] = new TreeOutput<T>
            {
                Id = item.Id,
                Name = item.Name,
                ParentId = item.ParentId,
                Children = []
            };
        }

        if (duplicateCount > 0)
        {
            throw new InvalidOperationException($"发现 {duplicateCount} 个重复 ID，树形结构中每个节点 ID 必须唯一");
        }

        // 2. 构建树形结构
        var roots = new List<TreeOutput<T>>();
        foreach (var node in nodeMap.Values)
        {
            // With the default null only parentless nodes are roots; passing an ID makes every
            // node whose ParentId equals it a root.
            if (!node.ParentId.HasValue || node.ParentId.Equals(rootParentId))
            {
                roots.Add(node);
            }
            else
            {
                // A node whose parent ID is not in the list is attached nowhere and appears under
                // no returned root; a node whose ParentId is its own Id lands in its own Children,
                // which the cycle check reports.
                if (nodeMap.TryGetValue(node.ParentId.Value, out var parent))
                {
                    parent.Children.Add(node);
                }
                else
                {
                    // 孤儿节点：父节点不存在
                    orphanCount++;
                }
            }
        }

        // 3. 检测循环引用：nodes on a cycle have no root above them, so the walk goes on from the
        // nodes the roots did not reach
        DetectCircularReference(roots.Concat(nodeMap.Values).ToList(), maxDepth);

        return roots;
    }

    /// <summary>
    /// 检测循环引用（使用 DFS 遍历）
    /// </summary>
    private static void DetectCircularReference(List<TreeOutput<T>> roots, int maxDepth)
    {
        // visited is shared across all starting nodes, so each node is expanded once;
        // recursionStack holds only the IDs on the current path.
        var globalVisited = new HashSet<T>();
        var recursionStack = new HashSet<T>();

        foreach (var root in roots)
        {
            if (HasCircularReference(root, globalVisited, recursionStack, 0, maxDepth))
            {
                throw new InvalidOperationException("检测到循环引用，树形结构中不允许存在循环");
            }
        }
    }

    /// <summary>
    /// 递归检测循环引用
    /// </summary>
    /// <param name="node">当前节点</param>
    /// <param name="visited">全局已访问节点集合（跨 root）</param>
    /// <param name="recursionStack">当前递归栈中的节点</param>
    /// <param name="depth">当前深度</param>
    /// <param name="maxDepth">最大允许深度</param>
    /// <returns>是否存在循环引用</returns>
    private static bool HasCircularReference(
        TreeOutput<T> node,
        HashSet<T> visited,
        HashSet<T> recursionStack,
        int depth,
        int maxDepth)
    {
        // Depth counts from the starting node, so with maxDepth 100 a chain of 101 nodes passes
        // and a 102nd throws, even without a cycle.
        if (depth > maxDepth)
        {
            throw new InvalidOperationException($"树形结构深度超过最大限制 {maxDepth}，可能存在循环引用");
        }

        // 如果节点在当前递归栈中，说明有循环
        if (recursionStack.Contains(node.Id))
        {
            return true;
        }

        // 如果节点已访问过（跨 root 去重），直接返回 false
        if (visited.Contains(node.Id))
        {
            return false;
        }

        visited.Add(node.Id);
        recursionStack.Add(node.Id);

        foreach (var child in node.Children)
        {
            if (HasCircularReference(child, visited, recursionStack, depth + 1, maxDepth))
            {
                return true;
            }
        }

        // Removed on the way back up, so a node reached again by another branch is not taken for a
        // cycle.
        recursionStack.Remove(node.Id);

        return false;
    }

    /// <summary>
    /// 将树形结构转换为平铺列表
    /// </summary>
    /// <returns>平铺的项目列表</returns>
    public List<TreeItem<T>> Flatten()
    {
        var result = new List<TreeItem<T>>();
        FlattenCore(this, result);
        return result;
    }

    /// <summary>
    /// 获取节点的所有子节点数量（包括孙节点等）
    /// </summary>
    public int GetDescendantCount()
    {
        var count = 0;
        CountDescendants(this, ref count);
        return count;
    }

    private static void CountDescendants(TreeOutput<T> node, ref int count)
    {
        foreach (var child in node.Children)
        {
            // Each node below this one is counted once; this node is not, so a leaf gives 0.
            count++;
            CountDescendants(child, ref count);
        }
    }

    /// <summary>
    /// 获取节点的深度（根节点深度为1）
    /// </summary>
    public int GetDepth()
    {
        if (Children.Count == 0)
        {
            return 1;
        }

        // A node whose children have depths 1 and 2 gets 1 + 2 = 3.
        return 1 + Children.Max(c => c.GetDepth());
    }

    /// <summary>
    /// 在树中查找指定ID的节点
    /// </summary>
    public TreeOutput<T>? FindById(T id)
    {
        // Searches depth first, this node before its children, and returns the first match.
        if (Id.Equals(id))
        {
            return this;
        }

        foreach (var child in Children)
        {
            var found = child.FindById(id);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    private static void FlattenCore(TreeOutput<T> node, List<TreeItem<T>> result)
    {
        // Parents are emitted before their children, each keeping its own ParentId.
        result.Add(new TreeItem<T>
        {
            Id = node.Id,
            Name = node.Name,
            ParentId = node.ParentId
        });

        foreach (var child in node.Children)
        {
            FlattenCore(child, result);
        }
    }
}

/// <summary>
/// 树形输出结构（Guid 版本，默认）
/// </summary>
public class TreeOutput : TreeOutput<Guid>
{
}
