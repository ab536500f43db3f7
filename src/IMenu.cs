/*
 * Describes a menu node whose Items hold child IMenu nodes, forming a tree.
 */
using System;

namespace Zalvalin.Frame
{
    public interface IMenu
    {
        String Name { get; set; }
        String Title { get; set; }
        String Command { get; set; }
        String Tooltip { get; set; }
        String TooltipTitle { get; set; }
        Int32? Position { get; set; }
        String MetaData { get; set; }
        String ImageName { get; set; }
        String MenuEntityName { get; set; }
        IMenu[] Items { get; set; }
        void Add(IMenu menu);
        /// <summary>
        /// This Add overload builds a node from a name, function and image name and returns it. The
        /// other overload attaches an existing node.
        /// </summary>
        IMenu Add(String name, String function, String imageName);
        void AddSeparator();
    }
}
