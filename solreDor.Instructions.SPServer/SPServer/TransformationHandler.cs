/*
 * Defines a callback that receives the calling instruction, a list item and transformation
 * arguments.
 */
using System.Runtime.CompilerServices;
using Microsoft.SharePoint;
namespace solreDor.Instructions.SPServer
{
    public delegate void TransformationHandler(AbstractInstruction caller, SPListItem li, PageTransformationArguments args);
}
