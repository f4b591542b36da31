using System;
namespace A{
	/// <summary>
	/// The constructor argument is accepted and discarded; nothing is stored.
	/// </summary>
	public class AssemblyInfoAttribute : Attribute { public AssemblyInfoAttribute(string str) { } }
}
