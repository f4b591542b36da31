/*
 * An attribute whose single string argument the constructor ignores.
 */
using System;
namespace solreDor.Instructions {
	public class AssemblyInfoAttribute : Attribute { public AssemblyInfoAttribute(string str) { } }
}
