namespace App.Resources {
  using System.ComponentModel;
  using System.Globalization;
  using System.Resources;

  [System.Diagnostics.DebuggerNonUserCode]
  [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
  internal sealed class ResourceStrings {
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal ResourceStrings() {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager {
      get {
	if (object.ReferenceEquals(resourceMan, null)) {
	  ResourceManager temp = new ResourceManager("REPLACE_ME", typeof(ResourceStrings).Assembly);
	  resourceMan = temp;
	}
	return resourceMan;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture {
      get {
	return resourceCulture;
      }
      set {
	resourceCulture = value;
      }
    }

    internal static string Sample1 {
      get {
	return ResourceManager.GetString("REPLACE_ME", resourceCulture);
      }
    }
  }
}
