/*
 * Helpers for the collection form held in m_AttributesListView: they reset an attribute control to
 * the default from its definition, remove every control along with its event handlers, move focus
 * to the next visible entry and append section header labels. All of them read or change the
 * children of that shared layout, whose order decides where focus goes and where headers appear.
 */
using System;
using System.Linq;
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Xamarin.Forms;
namespace Torvoza.Mobile.Application.EZCollector.Views.Collect;
public partial class CollectPage : ContentPage
{
	/// <summary>
	/// Works only on views whose BindingContext is an AttributeItem and picks the reset by control
	/// type; unknown control types are left untouched.
	/// </summary>
	private void ResetValueInAttributeView(View attributeView)
	{
		if (!(attributeView.BindingContext is AttributeItem))
		{
			return;
		}
		AttributeItem attributeItem = (AttributeItem)attributeView.BindingContext;
		if (attributeView is CustomFormTextEntry customFormTextEntry)
		{
			customFormTextEntry.Text = attributeItem.AttrDef.Text?.Default?.Value ?? "";
			return;
		}
		if (attributeView is CustomFormNumericEntry customNumericEntry)
		{
			if (attributeItem.AttrDef.Double != null && attributeItem.AttrDef.Double.Default != null)
			{
				// Builds the format string from the attribute's Decimals, so Decimals 2 with
				// default 3.5 gives "{0:F2}" and the text "3.50" (culture-dependent separator).
				customNumericEntry.Text = string.Format($"{{0:F{attributeItem.AttrDef.Double.Decimals}}}", attributeItem.AttrDef.Double.Default.Value);
				return;
			}
			customNumericEntry.Text = "";
		}
		else if (attributeView is CustomFormPicker customFormPicker)
		{
			// A text default is matched against the picker's item strings; if no item matches, the
			// current selection stays as it is.
			if (attributeItem.AttrDef.Text != null && attributeItem.AttrDef.Text.Default != null && attributeItem.AttrDef.Text.Default.Value != null)
			{
				foreach (string item in customFormPicker.ContentPicker.Items)
				{
					if (item == attributeItem.AttrDef.Text.Default.Value)
					{
						// When an external choice list exists, the selection is the
						// ExternalChoiceItem whose Value equals the matched string, not the string
						// itself.
						if (attributeItem.AttrDef.Text.ExternalChoiceList != null && attributeItem.AttrDef.Text.ExternalChoiceList.Count > 0)
						{
							customFormPicker.SelectedItem = attributeItem.AttrDef.Text.ExternalChoiceList.FirstOrDefault((ExternalChoiceItem x) => x.Value == item);
						}
						else
						{
							customFormPicker.SelectedItem = item;
						}
						return;
					}
				}
				return;
			}
			if (attributeItem.AttrDef.Double != null && attributeItem.AttrDef.Double.Default != null)
			{
				// A numeric default is formatted the same way as in the numeric entry, so it
				// matches only if the item text uses the same decimal count.
				string value = string.Format($"{{0:F{attributeItem.AttrDef.Double.Decimals}}}", attributeItem.AttrDef.Double.Default.Value);
				foreach (string pickerItem in customFormPicker.ContentPicker.Items)
				{
					if (pickerItem == value)
					{
						customFormPicker.SelectedItem = pickerItem;
						return;
					}
				}
				return;
			}
			// Without a text or numeric default, the selection is cleared.
			customFormPicker.SelectedIndex = -1;
		}
		else if (attributeView is CustomFormSegmentedControl customFormSegmentedControl)
		{
			customFormSegmentedControl.SelectedText = attributeItem.AttrDef.Text?.Default?.Value ?? "";
		}
		else if (attributeView is CustomFormBooleanSegmentedControl customFormBooleanSegmentedControl)
		{
			customFormBooleanSegmentedControl.IsTrue = attributeItem.AttrDef.Bool?.Default?.Value ?? false;
		}
		else if (attributeView is CustomFormEditor customFormEditor)
		{
			customFormEditor.Text = attributeItem.AttrDef.Text?.Default?.Value ?? "";
		}
		else if (attributeView is CustomFormDatePicker customFormDatePicker)
		{
			// The current date wins over a stored default; with neither, the date becomes null.
			if (attributeItem.AttrDef.Date?.UseCurrentAsDefault ?? false)
			{
				customFormDatePicker.Date = DateTime.Now;
			}
			else
			{
				customFormDatePicker.Date = attributeItem.AttrDef.Date?.Default?.Value;
			}
		}
		else
		{
			if (!(attributeView is CustomFormTimePicker customFormTimePicker))
			{
				return;
			}
			if (attributeItem.AttrDef.Time?.UseCurrentAsDefault ?? false)
			{
				customFormTimePicker.Time = DateTime.Now.TimeOfDay;
				return;
			}
			// Yields null when there is no stored default.
			customFormTimePicker.Time = attributeItem.AttrDef.Time?.Default?.Value.TimeOfDay;
		}
	}

	private void RemoveAttributeViews()
	{
		// Removes children from the end, clearing event handlers on entries first; does nothing if
		// the layout is null.
		while (m_AttributesListView != null && m_AttributesListView.Children.Count > 0)
		{
			View view = m_AttributesListView.Children[m_AttributesListView.Children.Count - 1];
			if (view is CustomFormEntryAbstract)
			{
				((CustomFormEntryAbstract)view).ClearAllEventHandlers();
			}
			m_AttributesListView.Children.RemoveAt(m_AttributesListView.Children.Count - 1);
			view = null;
		}
	}

	/// <summary>
	/// Focuses the first visible entry that follows currentEntry in layout order, skipping
	/// non-entry children such as headers; nothing happens if currentEntry is absent or last.
	/// </summary>
	private void FocusOnNextAttributeIfPossible(CustomFormEntryAbstract currentEntry)
	{
		bool currentEntryFound = false;
		foreach (View child in m_AttributesListView.Children)
		{
			if (!(child is CustomFormEntryAbstract customFormEntryAbstract))
			{
				continue;
			}
			if (customFormEntryAbstract == currentEntry)
			{
				currentEntryFound = true;
			}
			else if (currentEntryFound && customFormEntryAbstract.IsVisible)
			{
				customFormEntryAbstract.FocusEntry();
				break;
			}
		}
	}

	private void AddHeaderView(string headerText, int headerId, bool isVisible = true)
	{
		AutoSizeLabel child = new AutoSizeLabel
		{
			Text = headerText,
			FontAttributes = FontAttributes.Bold,
			PhoneFontSize = 18.0,
			BackgroundColor = Color.FromHex("#E6E6E6"),
			HeightRequest = ((Device.Idiom == TargetIdiom.Phone) ? 40 : 60),
			VerticalOptions = LayoutOptions.FillAndExpand,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			Margin = new Thickness(16.0, 0.0, 16.0, 0.0),
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Center,
			ClassId = "H" + headerId,
			IsVisible = isVisible
		};
		m_AttributesListView.Children.Add(child);
	}
}
