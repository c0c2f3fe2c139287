/*
 * Lets the user edit the selected project's length, area and vertical units, map reference system
 * and geoid, plus the app-wide antenna height. The constructor reads the starting values from the
 * project's presentation parameters and the app settings and keeps copies of them. It then builds
 * the pickers and numeric entries in code and adds them to MappingEntryElements. Each control's
 * change handler sets its Status to CHANGED, UNCHANGED or INVALID_AND_CHANGED by comparing with
 * those copies. Nothing is written back until the intercepted back button runs, which copies only
 * CHANGED values, sends messages, saves the project XML when anything changed and pops the page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Helpers;
using Torvoza.Mobile.Application.EZCollector.IValueConverters;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Grid;
using Torvoza.Common.Project;
using Torvoza.Mobile.Include.Unit;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MeasurementsView : ContentPageWithBackIntercept
	{
		/// <summary>
		/// The constructor dereferences Manager.MySelectedProject without null checks, so a project
		/// must already be selected when the page is built.
		/// </summary>
		private readonly DataManagement.CollectManager Manager = DataManagement.CollectManager.Instance();
		private readonly DataManagement.FileManager m_FileManager = DataManagement.FileManager.Instance();
		/// <summary>
		/// Holds the antenna height, always in meters; read at start and written on exit.
		/// </summary>
		private readonly Torvoza.Mobile.Application.EZCollector.Settings.Application AppSettings;

		/// <summary>
		/// Keys are MeasureUnitDefinition ints and values are display text. ConverterIntKeyToValue
		/// receives the dictionary as its parameter, so a picker shows text while the bound
		/// property stays an int. Both the units and the vertical pickers use this list.
		/// </summary>
		public Dictionary<int, string> MeasureUnitsList { get; set; } = new Dictionary<int, string>();
		public Dictionary<int, string> AreaUnitsList { get; set; } = new Dictionary<int, string>();

		/// <summary>
		/// Used in both directions with rounding to 3 decimals, e.g. 2 m / 0.3048 = 6.56168, shown
		/// as 6.562 ft.
		/// </summary>
		private readonly double ONE_FEET_IN_METER = 0.3048;

		private int m_MeasureUnit;
		/// <summary>
		/// The setter shows only the antenna entry for the new unit and converts the height into
		/// it. Example: AntennaHeightM 1.5 becomes 1.5 / 0.3048 = 4.92126 → 4.921 ft; switching
		/// back gives 4.921 * 0.3048 = 1.49992 → 1.500 m.
		/// </summary>
		public int MeasureUnit
		{
			get { return m_MeasureUnit; }
			set
			{
				m_MeasureUnit = value;

				bool u_IsUS = m_MeasureUnit == MeasureUnitDefinition.Imperial.AsInt() || m_MeasureUnit == MeasureUnitDefinition.USSurvey.AsInt();

				// The constructor assigns MeasureUnit before the entries are created, so both may
				// still be null here.
				if (m_AntennaHeightEntryM != null)
				{
					m_AntennaHeightEntryM.IsVisible = !u_IsUS;
				}

				if (m_AntennaHeightEntryFt != null)
				{
					m_AntennaHeightEntryFt.IsVisible = u_IsUS;
				}

				if (u_IsUS)
				{
					AntennaHeightFt = Math.Round(AntennaHeightM / ONE_FEET_IN_METER, 3);
					if (m_AntennaHeightEntryFt != null) m_AntennaHeightEntryFt.Text = string.Format("{0:F3}", AntennaHeightFt);
				}
				else
				{
					AntennaHeightM = Math.Round(AntennaHeightFt * ONE_FEET_IN_METER, 3);
					if (m_AntennaHeightEntryM != null) m_AntennaHeightEntryM.Text = string.Format("{0:F3}", AntennaHeightM);
				}
			}
		}

		public int AreaUnit { get; set; }
		public int VerticalUnit { get; set; }
		public string MappingName { get; set; }
		public GeoidDefinition SelectedGeoid { get; set; }


		/// <summary>
		/// Starting values read from the project. The change handlers compare against them, so
		/// picking the original value again clears CHANGED.
		/// </summary>
		private readonly int m_InitialMeasureUnit;
		private readonly int m_InitialAreaUnit;
		private readonly int m_InitialVerticalUnit;
		private readonly string m_InitialMappingName;
		private readonly string m_InitialGeoidName;
		private readonly double m_InitialAntennaHeight;



		private double m_AntennaHeightM;
		/// <summary>
		/// PropertyChanged is raised only when the value differs, by exact double comparison.
		/// </summary>
		public double AntennaHeightM
		{
			get { return m_AntennaHeightM; }
			set
			{
				var u_HasChanged = !(m_AntennaHeightM == value);

				m_AntennaHeightM = value;

				if (u_HasChanged)
				{
					OnPropertyChanged();
				}
			}
		}

		private double m_AntennaHeightFt;
		public double AntennaHeightFt
		{
			get { return m_AntennaHeightFt; }
			set
			{
				var u_HasChanged = !(m_AntennaHeightFt == value);

				m_AntennaHeightFt = value;

				if (u_HasChanged)
				{
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// The "no geoid" choice: Id 0 with the localized None name. It is the first geoid in the
		/// list and the fallback selection. The back action clears the project geoid when the
		/// selected name equals this text.
		/// </summary>
		public GeoidDefinition DefaultGeoid { get; set; } = new GeoidDefinition()
		{
			Id = 0,
			Name = Language.MainSettings_Item_Geoid_None
		};

		/// <summary>
		/// Built in the constructor rather than in XAML; each one is added to MappingEntryElements
		/// in the order it is built.
		/// </summary>
		readonly CustomFormPicker m_UnitsEntry;
		readonly CustomFormPicker m_AreaUnitsEntry;
		readonly CustomFormPicker m_MappingEntry;
		readonly CustomFormPicker m_GeoidEntry;
		readonly CustomFormPicker m_VerticalUnitsEntry;
		readonly CustomFormNumericEntry m_AntennaHeightEntryM;
		readonly CustomFormNumericEntry m_AntennaHeightEntryFt;


		public MeasurementsView()
		{
			// Inflate the page out of the XML file.
			this.InitializeComponent();

			AppSettings = Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton();

			// The raw project value is kept here, which can be USSurvey even after the remapping
			// below.
			m_InitialMeasureUnit = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit.AsInt();
			MeasureUnit = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit.AsInt();

			m_InitialVerticalUnit = Manager.MySelectedProject.ProjectParameters.Presentation.HeightUnit.AsInt();
			VerticalUnit = Manager.MySelectedProject.ProjectParameters.Presentation.HeightUnit.AsInt();

			m_InitialAreaUnit = Manager.MySelectedProject.ProjectParameters.Presentation.AreaUnit.AsInt();
			AreaUnit = Manager.MySelectedProject.ProjectParameters.Presentation.AreaUnit.AsInt();

			// USSurvey has no entry in MeasureUnitsList, so it is shown as Imperial. The initial
			// value stays USSurvey, so the ContainsKey check in the units handler marks any
			// selection as CHANGED, and saving then stores Imperial.
			if (MeasureUnit == Torvoza.Common.Project.MeasureUnitDefinition.USSurvey.AsInt())
			{
				MeasureUnit = Torvoza.Common.Project.MeasureUnitDefinition.Imperial.AsInt();
			}

			// Read from the project, so USSurvey also counts as feet. This sets which height entry
			// is visible at start.
			var u_IsUS = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == Torvoza.Common.Project.MeasureUnitDefinition.Imperial ||
						Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == Torvoza.Common.Project.MeasureUnitDefinition.USSurvey;

			// An empty string is used when no mapping is set, so the mapping handler's comparison
			// works.
			m_InitialMappingName = Manager.MySelectedProject.ProjectParameters.Presentation.Mapping?.Name ?? "";
			MappingName = m_InitialMappingName;

			// Defaults to the None text, so leaving DefaultGeoid selected counts as unchanged.
			m_InitialGeoidName = Manager.MySelectedProject.ProjectParameters.Presentation.Geoide?.Name ?? Language.MainSettings_Item_Geoid_None;

			m_InitialAntennaHeight = AppSettings.AntennaHeightMeters;

			// The MeasureUnit assignments above ran while both heights were still zero. These
			// lines overwrite what that setter computed.
			AntennaHeightM = m_InitialAntennaHeight;
			AntennaHeightFt = Math.Round(AntennaHeightM / ONE_FEET_IN_METER, 3);

			// Name-based bindings below resolve against this page's properties.
			BindingContext = this;

			EnableBackButtonOverride = true;
			if (EnableBackButtonOverride)
			{
				// Commits edits on leaving. Order: presentation fields, then
				// MeasurementSettingsChanged, then antenna height, then the project save, then
				// navigation.
				CustomBackButtonAction = async () =>
				{
					bool u_DidSomething = false;

					//Mesurement preferences
					if (m_UnitsEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED)
					{
						Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit = (Torvoza.Common.Project.MeasureUnitDefinition)MeasureUnit;
						u_DidSomething = true;
					}

					if (m_AreaUnitsEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED)
					{
						Manager.MySelectedProject.ProjectParameters.Presentation.AreaUnit = (Torvoza.Common.Project.AreaUnitDefinition)AreaUnit;
						u_DidSomething = true;
					}

					if (m_MappingEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED)
					{
						//If it has changed, find the referenceSystem it corresponds to, and send it to the Helper so that it loads into the system

						if (Manager.MySelectedProject.ProjectParameters.Presentation.Mapping?.Name != MappingName)
						{
							foreach (var u_FC in Manager.MySelectedProject.FeatureClassesList)
							{
								if (u_FC.ReferenceSystem != null)
								{
									if (u_FC.ReferenceSystem.Name == MappingName)
									{
										Projections.ProjectionManager.Singleton().SetCurrentProjection(u_FC.ReferenceSystem);
										Manager.MySelectedProject.ProjectParameters.Presentation.Mapping = u_FC.ReferenceSystem;
										break;
									}
								}
							}
						}

						u_DidSomething = true;
					}

					if (m_VerticalUnitsEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED)
					{
						Manager.MySelectedProject.ProjectParameters.Presentation.HeightUnit = (Torvoza.Common.Project.MeasureUnitDefinition)VerticalUnit;
						u_DidSomething = true;
					}

					//Geoids
					if (m_GeoidEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED)
					{
						// The None choice is recognised by its localized name, not by its Id.
						if (SelectedGeoid.Name == Torvoza.Mobile.Application.EZCollector.Resources.Language.MainSettings_Item_Geoid_None)
						{
							Manager.MySelectedProject.ProjectParameters.Presentation.Geoide = null;
							Manager.MySelectedProject.GeoidManager = null;
						}
						else
						{
							Manager.MySelectedProject.ProjectParameters.Presentation.Geoide = SelectedGeoid;

							//We need to update the geoidManager
							Manager.MySelectedProject.GeoidManager = await m_FileManager.GetGeoidManager(SelectedGeoid.Id);
						}

						u_DidSomething = true;
					}

					if (u_DidSomething)
					{
						// Sent before the antenna height is handled, so a height-only change does
						// not send this message.
						MessagingCenter.Send(this, "MeasurementSettingsChanged");
					}

					//Antenna heights
					var u_IsInFeet = m_MeasureUnit == Torvoza.Common.Project.MeasureUnitDefinition.Imperial.AsInt() || m_MeasureUnit == Torvoza.Common.Project.MeasureUnitDefinition.USSurvey.AsInt();

					//Special case because the values in Ft are converted to 3 decimals
					if (u_IsInFeet && m_AntennaHeightEntryFt.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED)
					{
						// Stored in meters to 3 decimals, e.g. 5.000 ft * 0.3048 = 1.524 m.
						AppSettings.AntennaHeightMeters = Math.Round(AntennaHeightFt * ONE_FEET_IN_METER, 3);
						MessagingCenter.Send(this, "AntennaHeightChanged");
						u_DidSomething = true;
					}
					else if (!u_IsInFeet && m_AntennaHeightEntryM.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED)
					{
						AppSettings.AntennaHeightMeters = Math.Round(AntennaHeightM, 3);
						MessagingCenter.Send(this, "AntennaHeightChanged");
						u_DidSomething = true;
					}

					// The project parameters are saved whenever anything changed, including a
					// height-only change.
					if (u_DidSomething)
					{
						await Manager.FileMngr.SaveProjectXmlFile(Manager.MySelectedProject.ID, Manager.MySelectedProject.ProjectParameters);
					}

					// On UWP the page is not popped here.
					if (Device.RuntimePlatform != Device.UWP)
					{
						await Navigation.PopAsync();
					}
				};
			}

			// Only meters and feet are offered, for both horizontal and vertical units.
			MeasureUnitsList.Add(MeasureUnitDefinition.Metric.AsInt(), Language.MainSettings_Item_Meter);
			MeasureUnitsList.Add(MeasureUnitDefinition.Imperial.AsInt(), Language.MainSettings_Item_Foot);

			m_UnitsEntry = new CustomFormPicker
			{
				Title = Language.MainSettings_Item_Units
			};

			m_UnitsEntry.SetBinding(CustomFormPicker.ItemsSourceProperty, new Binding("MeasureUnitsList", BindingMode.OneWay, converter: new ConverterDictionaryIntStringToList()));
			// TwoWay: choosing "foot" writes the Imperial int back into MeasureUnit, whose setter
			// then switches the height entries.
			m_UnitsEntry.SetBinding(CustomFormPicker.SelectedItemProperty, new Binding("MeasureUnit", BindingMode.TwoWay, converter: new ConverterIntKeyToValue(), converterParameter: MeasureUnitsList));

			m_UnitsEntry.SelectedIndexChanged += (sender, e) =>
			{
				var v = ((CustomFormPicker)sender);

				// The ContainsKey guard avoids a lookup failure when the initial unit is USSurvey;
				// in that case any choice is CHANGED.
				if (!MeasureUnitsList.ContainsKey(m_InitialMeasureUnit) || (string)v.SelectedItem != MeasureUnitsList[m_InitialMeasureUnit])
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
				}
				else
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
				}
			};

			m_UnitsEntry.BindingContext = this;

			MappingEntryElements.Children.Add(m_UnitsEntry);

			// Six area units. Display text comes from UnitFormatHelper after casting each
			// AreaUnitDefinition to Unit_Area.
			AreaUnitsList.Add(AreaUnitDefinition.SquareMeter.AsInt(), UnitFormatHelper.GetAreaUnitLongAndShort((Unit_Area)AreaUnitDefinition.SquareMeter));
			AreaUnitsList.Add(AreaUnitDefinition.Hectare.AsInt(), UnitFormatHelper.GetAreaUnitLongAndShort((Unit_Area)AreaUnitDefinition.Hectare));
			AreaUnitsList.Add(AreaUnitDefinition.SquareFoot.AsInt(), UnitFormatHelper.GetAreaUnitLongAndShort((Unit_Area)AreaUnitDefinition.SquareFoot));
			AreaUnitsList.Add(AreaUnitDefinition.Acre.AsInt(), UnitFormatHelper.GetAreaUnitLongAndShort((Unit_Area)AreaUnitDefinition.Acre));
			AreaUnitsList.Add(AreaUnitDefinition.SquareMile.AsInt(), UnitFormatHelper.GetAreaUnitLongAndShort((Unit_Area)AreaUnitDefinition.SquareMile));
			AreaUnitsList.Add(AreaUnitDefinition.SquareKilometer.AsInt(), UnitFormatHelper.GetAreaUnitLongAndShort((Unit_Area)AreaUnitDefinition.SquareKilometer));

			m_AreaUnitsEntry = new CustomFormPicker
			{
				Title = Language.MainSettings_Item_AreaUnits
			};

			m_AreaUnitsEntry.SetBinding(CustomFormPicker.ItemsSourceProperty, new Binding("AreaUnitsList", BindingMode.OneWay, converter: new ConverterDictionaryIntStringToList()));
			m_AreaUnitsEntry.SetBinding(CustomFormPicker.SelectedItemProperty, new Binding("AreaUnit", BindingMode.TwoWay, converter: new ConverterIntKeyToValue(), converterParameter: AreaUnitsList));

			m_AreaUnitsEntry.SelectedIndexChanged += (sender, e) =>
			{
				var v = ((CustomFormPicker)sender);

				if (!AreaUnitsList.ContainsKey(m_InitialAreaUnit) || (string)v.SelectedItem != AreaUnitsList[m_InitialAreaUnit])
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
				}
				else
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
				}
			};

			m_AreaUnitsEntry.BindingContext = this;

			MappingEntryElements.Children.Add(m_AreaUnitsEntry);


			m_VerticalUnitsEntry = new CustomFormPicker
			{
				Title = Language.MainSettings_Item_VerticalUnits
			};

			// Shares MeasureUnitsList with the units picker but binds to VerticalUnit, which is
			// saved as HeightUnit.
			m_VerticalUnitsEntry.SetBinding(CustomFormPicker.ItemsSourceProperty, new Binding("MeasureUnitsList", BindingMode.OneWay, converter: new ConverterDictionaryIntStringToList()));
			m_VerticalUnitsEntry.SetBinding(CustomFormPicker.SelectedItemProperty, new Binding("VerticalUnit", BindingMode.TwoWay, converter: new ConverterIntKeyToValue(), converterParameter: MeasureUnitsList));

			m_VerticalUnitsEntry.SelectedIndexChanged += (sender, e) =>
			{

				var v = ((CustomFormPicker)sender);

				if (!MeasureUnitsList.ContainsKey(m_InitialVerticalUnit) || (string)v.SelectedItem != MeasureUnitsList[m_InitialVerticalUnit])
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
				}
				else
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
				}
			};

			m_VerticalUnitsEntry.BindingContext = this;

			MappingEntryElements.Children.Add(m_VerticalUnitsEntry);


			var u_Preset = string.Format("{0:F3}", AntennaHeightM);
			// This instance is used only for its antenna height limits in meters.
			var att = new Torvoza.Common.Dictionary.MetadataAttributeDefinition();

			m_AntennaHeightEntryM = new CustomFormNumericEntry
			{
				Title = Language.MainSettings_Item_AntennaHeight + " (m)",
				WarningMessage = string.Format(Language.MainSettings_General_AntennaHeightLimits, att.AntennaHeightLimitsM.Min, att.AntennaHeightLimitsM.Max),
				Text = u_Preset,
				NbDecimals = 3,
				AutoTrimTrailingZeros = false,

				IsVisible = !u_IsUS //This can change below: we need to have it set so that it's invisible
			};

			// OneWayToSource: typed text feeds AntennaHeightM but the property never updates the
			// entry. That is why Text is preset above and the MeasureUnit setter writes Text
			// directly.
			m_AntennaHeightEntryM.SetBinding(CustomFormNumericEntry.TextProperty, new Binding("AntennaHeightM", BindingMode.OneWayToSource,
					converter: new ConverterFloatNumericToString()));
			m_AntennaHeightEntryM.TextChanged += (sender, e) =>
			{
				TextChangedEventArgs vt = (TextChangedEventArgs)e;
				var v = ((CustomFormNumericEntry)sender);

				// Unparsable text is invalid, and the return skips the comparison with the initial
				// height.
				if (!Double.TryParse(v.Text, out var d))
				{
					//Not valid!
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
					return;
				}

				if (d < att.AntennaHeightLimitsM.Min || d > att.AntennaHeightLimitsM.Max)
				{
					//Not valid!
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
					return;
				}

				// The parsed value is compared exactly with the initial height in meters.
				if (d != m_InitialAntennaHeight)
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
				}
				else
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
				}
			};

			MappingEntryElements.Children.Add(m_AntennaHeightEntryM);

			var f_Preset = string.Format("{0:F3}", AntennaHeightFt);
			// The feet limits in the warning are rounded (min to 1 decimal, max to a whole
			// number). The handler below checks the unrounded converted limits.
			var f_Min = Math.Round(att.AntennaHeightLimitsM.Min / ONE_FEET_IN_METER, 1);
			var f_Max = Math.Round(att.AntennaHeightLimitsM.Max / ONE_FEET_IN_METER, 0);

			m_AntennaHeightEntryFt = new CustomFormNumericEntry
			{
				Title = Language.MainSettings_Item_AntennaHeight + " (ft)",
				WarningMessage = string.Format(Language.MainSettings_General_AntennaHeightLimits, f_Min, f_Max),
				Text = f_Preset,
				NbDecimals = 3,
				AutoTrimTrailingZeros = false,

				IsVisible = u_IsUS //This can change below: we need to have it set so that it's invisible
			};

			m_AntennaHeightEntryFt.SetBinding(CustomFormNumericEntry.TextProperty, new Binding("AntennaHeightFt", BindingMode.OneWayToSource,
					converter: new ConverterFloatNumericToString()));
			m_AntennaHeightEntryFt.TextChanged += (sender, e) =>
			{
				var vt = (TextChangedEventArgs)e;
				var v = ((CustomFormNumericEntry)sender);

				if (!Double.TryParse(v.Text, out var d))
				{
					//Not valid!
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
					return;
				}

				if (d < att.AntennaHeightLimitsM.Min / ONE_FEET_IN_METER || d > att.AntennaHeightLimitsM.Max / ONE_FEET_IN_METER)
				{
					//Not valid!
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
					return;
				}

				// The initial height is converted and rounded to 3 decimals, like the preset text,
				// so the preset value counts as unchanged.
				if (d != Math.Round(m_InitialAntennaHeight / ONE_FEET_IN_METER, 3))
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
				}
				else
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
				}
			};

			MappingEntryElements.Children.Add(m_AntennaHeightEntryFt);



			// Reference system names from the feature classes, each added once.
			Collection<string> u_MappingList = new Collection<string>();

			//Note, weird bug where two of the same reference systems appear
			foreach (var u_FC in Manager.MySelectedProject.FeatureClassesList)
			{
				if (u_FC.ReferenceSystem != null)
				{
					if (!u_MappingList.Contains(u_FC.ReferenceSystem.Name))
						u_MappingList.Add(u_FC.ReferenceSystem.Name);
				}
			}

			// When no feature class has a reference system, WGS84 is the only choice.
			if (u_MappingList.Count == 0)
			{
				//need to have at least one option
				u_MappingList.Add(ReferenceSystemDefinition.WGS84.Name);
			}

			m_MappingEntry = new CustomFormPicker
			{
				Title = Language.MainSettings_Item_Mapping
			};

			m_MappingEntry.ItemsSource = u_MappingList;
			// Gives null when the stored mapping name is not among the listed systems, leaving the
			// picker with no selection.
			m_MappingEntry.SelectedItem = u_MappingList.FirstOrDefault(x => x == MappingName);

			// Two handlers: this one keeps MappingName current for the back action, and the next
			// one sets the status against the initial name.
			m_MappingEntry.SelectedIndexChanged += (sender, e) =>
			{
				var v = ((CustomFormPicker)sender);
				MappingName = (string)v.SelectedItem;
			};

			m_MappingEntry.SelectedIndexChanged += (sender, e) =>
			{

				var v = ((CustomFormPicker)sender);

				if ((string)v.SelectedItem != m_InitialMappingName)
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
				}
				else
				{
					v.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
				}

			};

			MappingEntryElements.Children.Add(m_MappingEntry);

			// Starts with only the None choice; the rest are added by the background task below.
			var u_GeoidsList = new Collection<GeoidDefinition>();

			u_GeoidsList.Add(DefaultGeoid);


			m_GeoidEntry = new CustomFormPicker
			{
				Title = Language.MainSettings_Item_Geoid
			};

			// Off the UI thread, loads the Ids of available geoids. It adds each distinct
			// feature-class geoid found among them and preselects the one whose Id matches the
			// project's geoid.
			Task.Run(async () =>
			{
				var u_LoadedGeoids = await m_FileManager.GetCurrentGeoidIds();
				//Each FC needs to be checked to see if the geoid attached exists

				foreach (var FC in Manager.MySelectedProject.FeatureClassesList)
				{
					// Already listed Ids are skipped, including the None entry's Id 0.
					if (FC.Geoid != null && !u_GeoidsList.Any(x => x.Id == FC.Geoid.Id))
					{
						//Only add once
						if (u_LoadedGeoids.Any(x => x == FC.Geoid.Id))
						{
							//The geoid is available! Add it to the list
							u_GeoidsList.Add(FC.Geoid);

							if (Manager.MySelectedProject.ProjectParameters.Presentation.Geoide?.Id == FC.Geoid.Id)
							{
								SelectedGeoid = FC.Geoid;
							}
						}
					}
				}

				// the picker belongs to the UI: filled on the main thread
				Device.BeginInvokeOnMainThread(() =>
				{
					m_GeoidEntry.ItemsSource = u_GeoidsList;
					m_GeoidEntry.PropertyToDisplay = "Name";
					m_GeoidEntry.SelectedItem = SelectedGeoid ?? DefaultGeoid;

					// The handler is attached only after ItemsSource and SelectedItem are set, so
					// the initial selection does not mark the picker CHANGED.
					m_GeoidEntry.SelectedIndexChanged += (sender, e) =>
					{
						var v = ((CustomFormPicker)sender);
						SelectedGeoid = (GeoidDefinition)v.SelectedItem;

						if (SelectedGeoid.Name != m_InitialGeoidName)
						{
							v.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
						}
						else
						{
							v.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
						}
					};
				});
			});



			// Added right away; the picker has no items until the main-thread callback above fills
			// it.
			MappingEntryElements.Children.Add(m_GeoidEntry);
		}
	}
}
