/*
 * A named, serializable path whose checkpoints are flag definitions; new instances are named
 * "(new)" with no checkpoints.
 */
using System;

namespace LogViewLib
{
    [Serializable]
    public class PathDefinition
    {
        public string Name;

        public FlagDefinitionList Checkpoints;

        public PathDefinition()
        {
            Name = "(new)";
            Checkpoints = new FlagDefinitionList();
        }
    }
}
