#pragma warning disable 1591

namespace SelreLin.Judge.Droid {
	/// <summary>
	///  This class has been automatically generated for us 
	/// </summary>
	public partial class Resource {
		
		public partial class Style {
			
			static Style() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
