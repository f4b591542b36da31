/*
 * Declares an empty attribute that carries no data and only marks the members it is applied to.
 */
using System;
using System.Xml.Serialization;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions
{
    public class DontCopyAttribute:Attribute {  }
   
}
