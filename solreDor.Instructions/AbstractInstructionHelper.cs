namespace solreDor.Instructions
{
    using System;
    using System.IO;

    public static class AbstractInstructionHelper
    {
        /// <summary>
        /// The file an instruction writes a sub-instruction to: in the current folder, named for both
        /// types, e.g. ListMetadataInstruction.ListMetadataInstruction.xml.
        /// </summary>
        public static string GetFileName(Type parent, Type child)
        {
            return Path.GetFullPath(parent.Name + "." + child.Name + ".xml");
        }
    }
}
