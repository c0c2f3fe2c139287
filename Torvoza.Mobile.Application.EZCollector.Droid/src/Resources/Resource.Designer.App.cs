namespace Torvoza.Mobile.Application.EZCollector.Droid {
	public partial class Resource {
		public partial class Style {
			// aapt resource value: 0x7f100000
			public const int MainTheme = 2131755008;

			// aapt resource value: 0x7f100001
			public const int splashscreen = 2131755009;

			/// <summary>
			/// UpdateIdValues asks the Android runtime to refresh resource ids the first time this
			/// class is initialized.
			/// </summary>
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
			}

			/// <summary>
			/// This class only holds constants, so the private constructor keeps it from being
			/// instantiated.
			/// </summary>
			private Style() { }
		}

		public partial class Id {
			// aapt resource value: 0x7f090000
			public const int toolbar = 2131296256;
		}

		public partial class Layout {
			// aapt resource value: 0x7f0c0000
			public const int Tabbar = 2131492864;

			// aapt resource value: 0x7f0c0001
			public const int Toolbar = 2131492865;
		}

		public partial class Mipmap {
			// aapt resource value: 0x7f0d0000
			public const int icon = 2131558400;
		}

		public partial class String {
			// aapt resource value: 0x7f0f0000
			public const int MsgToBackgroudProces = 2131689472;

			// aapt resource value: 0x7f0f0001
			public const int ServiceRunningMsg = 2131689473;
		}
	}
}
