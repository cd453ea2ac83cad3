/*
 * Holds a tree of menu nodes as plain immutable data. MenuSnapshot pairs the root list with an
 * error message. MenuNode marks each node as a folder or a file with its children.
 */
using System.Collections.Generic;

namespace QuickLaunch
{
    internal sealed class MenuSnapshot
    {
        public MenuSnapshot(List<MenuNode> rootNodes, string errorMessage)
        {
            RootNodes = rootNodes;
            ErrorMessage = errorMessage;
        }

        public List<MenuNode> RootNodes { get; }
        public string ErrorMessage { get; }

        /// <summary>
        /// Gives an error snapshot an empty, non-null root list, so consumers can iterate it
        /// without a null check.
        /// </summary>
        public static MenuSnapshot Error(string message)
        {
            return new MenuSnapshot(new List<MenuNode>(), message);
        }
    }

    internal sealed class MenuNode
    {
        public MenuNode(string displayName, string sourcePath, bool isFolder, List<MenuNode> children)
        {
            DisplayName = displayName;
            SourcePath = sourcePath;
            IsFolder = isFolder;
            Children = children;
        }

        public string DisplayName { get; }
        public string SourcePath { get; }
        public bool IsFolder { get; }
        public List<MenuNode> Children { get; }

        public static MenuNode CreateFolder(string displayName, string sourcePath, List<MenuNode> children)
        {
            return new MenuNode(displayName, sourcePath, true, children);
        }

        /// <summary>
        /// A file node gets an empty child list rather than null. Nodes built through either
        /// factory always have an iterable Children.
        /// </summary>
        public static MenuNode CreateFile(string displayName, string sourcePath)
        {
            return new MenuNode(displayName, sourcePath, false, new List<MenuNode>());
        }
    }
}
