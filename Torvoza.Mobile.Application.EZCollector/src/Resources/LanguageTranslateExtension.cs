using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Torvoza.Mobile.Application.EZCollector.Resources
{
	/// <summary>
	/// XAML markup extension giving the text of a Language resource key:
	/// {LangText:LanguageTranslate Text=Key}
	/// </summary>
	[ContentProperty("Text")]
	public class LanguageTranslateExtension : IMarkupExtension
	{
		/// <summary>
		/// ContentProperty lets XAML give the key without "Text=".
		/// </summary>
		public string Text { get; set; }

		#region IMarkupExtension implementation
		public object ProvideValue(IServiceProvider serviceProvider)
		{
			// A null or empty key gives empty text instead of a lookup. ResourceManager.GetString
			// throws on a null name.
			if (string.IsNullOrEmpty(Text))
			{
				return string.Empty;
			}

			// Falls back to the key itself when the resource is missing
			string translation = Language.ResourceManager.GetString(Text, Language.Culture);
			return translation ?? Text;
		}
		#endregion
	}
}
