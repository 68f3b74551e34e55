using System.Collections.Generic;
using System.Windows.Forms;

namespace Desktop.Classes
{
    /// <summary>
    /// What a node of the device tree stands for, kept in TreeNode.Tag.
    /// </summary>
    public class DevNode
    {
        public NodeType m_Type;
        public Sensor m_Sensor;
        public CashRegister m_CashRegister;
        public LoyaltyButton m_LoyaltyButton;
    }

    /// <summary>
    /// A tree node paired with its device, for the tree searches.
    /// </summary>
    public class TreeDevNode
    {
        public TreeNode node;
        public DevNode devNode;
    }

    public static class TreeViewExtensions
    {
        /// <summary>
        /// Every node of the tree, each parent before its children.
        /// </summary>
        public static IEnumerable<TreeNode> FlattenTree(this TreeView tree)
        {
            return Flatten(tree.Nodes);
        }

        private static IEnumerable<TreeNode> Flatten(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                yield return n;
                foreach (TreeNode child in Flatten(n.Nodes))
                    yield return child;
            }
        }
    }
}
