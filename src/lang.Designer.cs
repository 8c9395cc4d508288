namespace Uploadbutton
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class lang {
		
		private static global::System.Resources.ResourceManager resourceMan;
		
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal lang() {
		}
		
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Uploadbutton.lang", typeof(lang).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}
		
		internal static string AnnotationAdditionDE {
			get {
				return ResourceManager.GetString("AnnotationAdditionDE", resourceCulture);
			}
		}
		
		internal static string AnnotationAdditionEN {
			get {
				return ResourceManager.GetString("AnnotationAdditionEN", resourceCulture);
			}
		}
		
		internal static string ErrorDialogCloseDE {
			get {
				return ResourceManager.GetString("ErrorDialogCloseDE", resourceCulture);
			}
		}
		
		internal static string ErrorDialogCloseEN {
			get {
				return ResourceManager.GetString("ErrorDialogCloseEN", resourceCulture);
			}
		}
		
		internal static string ErrorDialogLogDE {
			get {
				return ResourceManager.GetString("ErrorDialogLogDE", resourceCulture);
			}
		}
		
		internal static string ErrorDialogLogEN {
			get {
				return ResourceManager.GetString("ErrorDialogLogEN", resourceCulture);
			}
		}
		
		internal static string HeadLineLogForm {
			get {
				return ResourceManager.GetString("HeadLineLogForm", resourceCulture);
			}
		}
		
		internal static string PrefixZeit {
			get {
				return ResourceManager.GetString("PrefixZeit", resourceCulture);
			}
		}
	}
}
