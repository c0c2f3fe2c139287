/*
 * Builds and refreshes the scrollable list of attribute editors for the feature being collected or
 * edited. FillAttributeList clears the list layout and rebuilds it in form order: an optional NFC
 * write toggle, then headers, attribute views and both branches of each active conditional, then
 * an iOS spacer. UpdateAttributeList later walks the same form without creating views, sets each
 * AttributeItem's IsVisible, and collects the ClassIds that should show. On the main thread it
 * then shows matching children and hides and resets the others. Both methods number headers in the
 * same walk order, so FillAttributeList must have run first and the two traversals must stay in
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using DotSpatial.Projections;
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Library.GNSSDriver;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public partial class CollectPage : ContentPage,
        IJavaSriptCommand, ICollectorNavigation, ICollectorAlertMessage, ICollectorActionSheet
    {
        #region Private Members

        private bool projectHasNFCAttribute;
        private bool projectHasBarcodeAttribute;
        private bool projectHasBluetoothTagAttribute;
        private bool m_boWebPageInitializedOnce;
        private bool m_UrlLoadIssue;

        private readonly CollectViewModel m_Model;
        private const string MAIN_PAGE_URL = "html/MainMap.html";

        private bool m_boAppeared;

        private bool m_FollowUserMode;
        private bool m_IsSelectingFeature;

        /// <summary>
        /// Layout that receives the attribute views; both methods lazily take it from
        /// AttributesListViewParent the first time they need it.
        /// </summary>
        private StackLayout m_AttributesListView;

        private bool m_UserTappedCancelFeature;
        private bool m_UserTappedCancelNested;
        private bool m_UserTappedEditPicture;
        
        private double m_StatusBarHeight;
        private double lastHeight;
        #endregion

        #region Private Methods
        // Add controls to fill feature attributes value to AttributesListView
        private void FillAttributeList()
        {
            if (m_AttributesListView == null)
            {
                m_AttributesListView = AttributesListViewParent;
            }
            // Old children are removed before anything is added, so repeated calls rebuild the
            // list rather than appending to it.
            RemoveAttributeViews();
            
            // Check if layout should display NFC write toggle
            bool featureHasNfcAttribute = m_Model.CurrentFeature.AttributesList.Any(x =>
                !x.AttrDef.Deleted && !x.AttrDef.Hidden && x.AttrDef.NFCIndex > 0);
            // The test here matches the one in UpdateAttributeList except that it ignores
            // IsVisible. The toggle is therefore created even when every NFC attribute sits in a
            // branch that starts hidden; the later update pass then decides its visibility.
            if (featureHasNfcAttribute)
            {
                // Add matching toggle to switch between activating/deactivation NFC writing after feature save
                bool IsWindows = Device.RuntimePlatform == "UWP";
                // On UWP the toggle is still added, but it is disabled, shows a not-available
                // title and is forced to false. IsVisible repeats the enclosing test, so it is
                // always true inside this branch. UpdateAttributeList finds the toggle through the
                // "NFCWriteSwitch" ClassId.
                CustomListItem itemNFCWrite = new CustomListItem
                {
                    Margin = new Thickness(16, 0, 16, 0),
                    Title = IsWindows ? Language.Collecting_Nfc_NotAvailableForWindows : Language.Collecting_Feature_NFCWriteTitle,
                    BooleanValue = !IsWindows && (m_Model.CurrentFeature.IsBeingCreated ? AppSettings.WriteNFCTagAfterSave : AppSettings.WriteNFCTagAfterSaveInEditMode),
                    IsEnabled = !IsWindows,
                    IsVisible = m_Model.CurrentFeature.AttributesList.Any(x =>
                        !x.AttrDef.Deleted && !x.AttrDef.Hidden && x.AttrDef.NFCIndex > 0),
                    ClassId = "NFCWriteSwitch"
                };
                // IsBeingCreated is read when the user toggles, not when the view is built, so the
                // value goes to the setting for the mode in effect at that moment. A null
                // BooleanValue is stored as false.
                itemNFCWrite.Toggled += (sender, e) =>
                {
                    CustomListItem item = (CustomListItem)sender;
                    if (m_Model.CurrentFeature.IsBeingCreated)
                    {
                        AppSettings.WriteNFCTagAfterSave = item.BooleanValue.GetValueOrDefault();
                    }
                    else
                    {
                        AppSettings.WriteNFCTagAfterSaveInEditMode = item.BooleanValue.GetValueOrDefault();
                    }
                };
                m_AttributesListView.Children.Add(itemNFCWrite);
                m_AttributesListView.Children.Add(new ListSeparator()
                {
                    Margin = new Thickness(16, 0, 16, 0)
                });
            }
            
            // Loop on all attributes and create list item accordingly
            int nHeaderIndex = 1;
            // Headers are numbered from 1 across the whole form, including headers inside
            // conditional branches. UpdateAttributeList rebuilds "H" + index with the same
            // counting, so any change to the order here must be mirrored there.
            if (m_Model.CurrentFeature.FeatureClass.HasForm)
            {
                foreach (FormNodeDefinition formNode in m_Model.CurrentFeature.FeatureClass.Form)
                {
                    if (formNode.Format == Common.Dictionary.NodeFormat.Header)
                    {
                        // Only the first translation's text is used; a header with no translations
                        // gets an empty title but still takes an index.
                        string strHeader = formNode.Header.Translations != null && formNode.Header.Translations.Count > 0
                            ? formNode.Header.Translations[0].Text
                            : "";
                        AddHeaderView(strHeader, nHeaderIndex);
                        nHeaderIndex++;
                    }
                    else if (formNode.Format == Common.Dictionary.NodeFormat.Attribute)
                    {
                        // Form nodes whose attribute id has no matching AttributeItem are skipped
                        // silently. Hidden attributes get no view at all and are marked not
                        // visible.
                        AttributeItem item = m_Model.CurrentFeature.AttributesList
                            .FirstOrDefault(x => x.Id == formNode.Attribute.AttributeID);
                        if (item != null)
                        {
                            if (!item.AttrDef.Hidden)
                            {
                                AddAttributeView(item);
                            }
                            else
                            {
                                item.IsVisible = false;
                            }
                        }
                    }
                    else if (formNode.Format == Common.Dictionary.NodeFormat.Conditional && formNode.Conditional.Active)
                    {
                        // Both flags start true, so a legacy conditional without condition items
                        // shows its true branch and hides its false branch.
                        bool isConditionMet = true;
                        bool isConditionKnown = true;
                        // Dynamic Form case
                        if (formNode.Conditional.ConditionItems != null && formNode.Conditional.ConditionItems.Count > 0)
                        {
                            bool? result = 
                                Utilities.ConditionalEvaluator
                                    .EvaluateCondition(formNode.Conditional.ConditionItems, 
                                        m_Model.CurrentFeature.AttributesList);
                            // A null result means the condition cannot be decided yet.
                            // isConditionKnown then becomes false and both branches below are
                            // created hidden.
                            if (!result.HasValue)
                            {
                                isConditionKnown = false;
                            }
                            isConditionMet = result.GetValueOrDefault();
                        } // else we are using the legacy form where all nodes are populated in ConditionTrueNodes and ConditionFalseNodes

                        // Views for both branches are always created, and only their initial
                        // visibility differs. This lets UpdateAttributeList switch branches later
                        // by toggling IsVisible instead of rebuilding the list.
                        if (formNode.Conditional.HasConditionTrueNodes)
                        {
                            foreach (FormNodeDefinition trueNode in formNode.Conditional.ConditionTrueNodes)
                            {
                                if (trueNode.Attribute != null)
                                {
                                    AttributeItem item = m_Model.CurrentFeature.AttributesList
                                        .FirstOrDefault(x => x.Id == trueNode.Attribute.AttributeID);
                                    if (item != null)
                                    {
                                        if (!item.AttrDef.Hidden)
                                        {
                                            // The visibility argument is true only when the
                                            // condition is known and met. For example, an unknown
                                            // result with a previously met condition still passes
                                            // false.
                                            AddAttributeView(item, isConditionKnown && isConditionMet);
                                        }
                                        else
                                        {
                                            item.IsVisible = false;
                                        }
                                    }
                                }
                                else if (trueNode.Header != null)
                                {
                                    string strHeader = trueNode.Header.Translations != null && trueNode.Header.Translations.Count > 0
                                        ? trueNode.Header.Translations[0].Text
                                        : "";
                                    AddHeaderView(strHeader, nHeaderIndex, isConditionKnown && isConditionMet);
                                    nHeaderIndex++;
                                }
                            }
                        }

                        // Mirror of the true branch. These nodes start visible only when the
                        // condition is known and not met, so for a known result exactly one branch
                        // starts shown.
                        if (formNode.Conditional.HasConditionFalseNodes)
                        {
                            foreach (FormNodeDefinition falseNode in formNode.Conditional.ConditionFalseNodes)
                            {
                                if (falseNode.Attribute != null)
                                {
                                    AttributeItem item = m_Model.CurrentFeature.AttributesList
                                        .FirstOrDefault(x => x.Id == falseNode.Attribute.AttributeID);
                                    if (item != null)
                                    {
                                        if (!item.AttrDef.Hidden)
                                        {
                                            AddAttributeView(item, isConditionKnown && !isConditionMet);
                                        }
                                        else
                                        {
                                            item.IsVisible = false;
                                        }
                                    }
                                }
                                else if (falseNode.Header != null)
                                {
                                    string strHeader = falseNode.Header.Translations != null && falseNode.Header.Translations.Count > 0
                                        ? falseNode.Header.Translations[0].Text
                                        : "";
                                    AddHeaderView(strHeader, nHeaderIndex, isConditionKnown && !isConditionMet);
                                    nHeaderIndex++;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a form definition, no headers are produced and attributes appear in
                // AttributesList order.
                foreach (AttributeItem item in m_Model.CurrentFeature.AttributesList)
                {
                    if (!item.AttrDef.Hidden)
                    {
                        AddAttributeView(item);
                    }
                    else
                    {
                        item.IsVisible = false;
                    }
                }
            }

            // The spacer's "AlwaysVisible" ClassId is exempted in UpdateAttributeList, so it is
            // never hidden or reset.
            if (Device.RuntimePlatform == "iOS")
            {
                // Hack to workaround expand editor blocky drawing issue where
                // editor expand over the last items in the list as long as
                // someone doesn't scroll in the list. To fix this, we are adding
                // a StackLayout as the last element in the list that will never be hidden, avoiding the issue
                m_AttributesListView.Children.Add(new StackLayout
                {
                    HeightRequest = 60,
                    VerticalOptions = LayoutOptions.End,
                    ClassId = "AlwaysVisible"
                });
            }
        }

        // Used to hide/show attribute controls based on current form/conditional values
        private async Task UpdateAttributeList(int delayInMilliseconds = 0)
        {
            // A positive delay postpones the whole evaluation, including the reading of attribute
            // values. Zero or a negative value runs it at once.
            if (delayInMilliseconds > 0)
            {
               await Task.Delay(delayInMilliseconds);
            }

            if (m_AttributesListView == null)
            {
                m_AttributesListView = AttributesListViewParent;
            }
            
            // Holds the ClassIds to keep shown: "H" followed by the header index for headers, and
            // the attribute Id as a string for attributes. Any child whose ClassId is absent is
            // hidden in the final pass.
            List<string> visibleViewsClassIds = new List<string>();
            int nHeaderIndex = 1;

            // Generate a list of visible items in current form to start hiding/showing items to match
            if (m_Model.CurrentFeature.FeatureClass.HasForm)
            {
                foreach (FormNodeDefinition formNode in m_Model.CurrentFeature.FeatureClass.Form)
                {
                    if (formNode.Format == Common.Dictionary.NodeFormat.Header)
                    {
                        // Top-level headers are always visible; the index still advances so later
                        // header ids line up with FillAttributeList.
                        visibleViewsClassIds.Add("H" + nHeaderIndex);
                        nHeaderIndex++;
                    }
                    else if (formNode.Format == Common.Dictionary.NodeFormat.Attribute)
                    {
                        AttributeItem item = m_Model.CurrentFeature.AttributesList
                            .FirstOrDefault(x => x.Id == formNode.Attribute.AttributeID);
                        if (item != null)
                        {
                            // Visibility on the AttributeItem itself is refreshed here too, so
                            // later checks such as the NFC toggle test see current values.
                            item.IsVisible = !item.AttrDef.Hidden;
                            if (!item.AttrDef.Hidden)
                            {
                                visibleViewsClassIds.Add(item.Id + "");
                            }
                        }
                    }
                    else if (formNode.Format == Common.Dictionary.NodeFormat.Conditional && formNode.Conditional.Active)
                    {
                        bool isConditionMet = true;
                        // Dynamic Form case
                        if (formNode.Conditional.ConditionItems != null && formNode.Conditional.ConditionItems.Count > 0)
                        {
                            bool? result =
                                Utilities.ConditionalEvaluator
                                    .EvaluateCondition(formNode.Conditional.ConditionItems,
                                        m_Model.CurrentFeature.AttributesList);
                            // When the condition cannot be decided, the whole conditional is
                            // skipped. The header index still advances by the number of
                            // header-only nodes in both branches, counted with the same
                            // attribute-then-header test as the loops below. For example, with 2
                            // headers in the true branch and 1 in the false branch, index 4
                            // becomes 7. The branch items keep their previous IsVisible, but none
                            // of their ClassIds are added, so their views are hidden.
                            if (!result.HasValue)
                            {
                                nHeaderIndex += (formNode.Conditional.HasConditionTrueNodes ? formNode.Conditional.ConditionTrueNodes.Count(n => n.Attribute == null && n.Header != null) : 0)
                                    + (formNode.Conditional.HasConditionFalseNodes ? formNode.Conditional.ConditionFalseNodes.Count(n => n.Attribute == null && n.Header != null) : 0);
                                continue;
                            }

                            // Unlike FillAttributeList, a known result is used directly; the
                            // legacy case keeps the default of true.
                            isConditionMet = result.Value;
                        } // else we are using the legacy form where all nodes are populated in ConditionTrueNodes and ConditionFalseNodes
                        
                        if (formNode.Conditional.HasConditionTrueNodes)
                        {
                            foreach (FormNodeDefinition trueNode in formNode.Conditional.ConditionTrueNodes)
                            {
                                if (trueNode.Attribute != null)
                                {
                                    AttributeItem item = m_Model.CurrentFeature.AttributesList
                                        .FirstOrDefault(x => x.Id == trueNode.Attribute.AttributeID);
                                    if (item != null)
                                    {
                                        if (item.AttrDef.Hidden)
                                        {
                                            item.IsVisible = false;
                                        }
                                        else
                                        {
                                            // The item's visibility follows the condition. Only
                                            // visible items are added, so items in the losing
                                            // branch are hidden and reset in the final pass.
                                            item.IsVisible = isConditionMet;
                                            if (isConditionMet)
                                            {
                                                visibleViewsClassIds.Add(item.Id + "");
                                            }
                                        }
                                    }
                                }
                                else if (trueNode.Header != null)
                                {
                                    // The index advances whether or not the header is shown;
                                    // otherwise every later "H" id would shift.
                                    if (isConditionMet)
                                    {
                                        visibleViewsClassIds.Add("H" + nHeaderIndex);
                                    }

                                    nHeaderIndex++;
                                }
                            }
                        }

                        if (formNode.Conditional.HasConditionFalseNodes)
                        {
                            foreach (FormNodeDefinition falseNode in formNode.Conditional.ConditionFalseNodes)
                            {
                                if (falseNode.Attribute != null)
                                {
                                    AttributeItem item = m_Model.CurrentFeature.AttributesList
                                        .FirstOrDefault(x => x.Id == falseNode.Attribute.AttributeID);
                                    if (item != null)
                                    {
                                        if (item.AttrDef.Hidden)
                                        {
                                            item.IsVisible = false;
                                        }
                                        else
                                        {
                                            item.IsVisible = !isConditionMet;
                                            if (!isConditionMet)
                                            {
                                                visibleViewsClassIds.Add(item.Id + "");
                                            }
                                        }
                                    }
                                }
                                else if (falseNode.Header != null)
                                {
                                    // Headers in the false branch are shown only when the
                                    // condition is known and not met.
                                    if (!isConditionMet)
                                    {
                                        visibleViewsClassIds.Add("H" + nHeaderIndex);
                                    }

                                    nHeaderIndex++;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // The no-form path simply re-applies the Hidden flag, as FillAttributeList does
                // for the same case.
                foreach (AttributeItem item in m_Model.CurrentFeature.AttributesList)
                {
                    item.IsVisible = !item.AttrDef.Hidden;
                    if (!item.AttrDef.Hidden)
                    {
                        visibleViewsClassIds.Add(item.Id + "");
                    }
                }
            }

            // All changes to child visibility happen on the main thread. The list of ids is
            // computed beforehand, possibly after the awaited delay.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Check if layout should display NFC write toggle
                bool featureHasNfcAttribute = m_Model.CurrentFeature.AttributesList.Any(x =>
                    !x.AttrDef.Deleted && !x.AttrDef.Hidden && x.IsVisible && x.AttrDef.NFCIndex > 0);
                foreach (View currentView in m_AttributesListView.Children)
                {
                    // && binds tighter than ||, so the NFC condition applies only to the
                    // "NFCWriteSwitch" child. "BLEWriteSwitch" and "AlwaysVisible" children are
                    // always shown.
                    if (visibleViewsClassIds.Any(x => x == currentView.ClassId) || 
                        currentView.ClassId == "AlwaysVisible" ||
                        currentView.ClassId == "NFCWriteSwitch" && featureHasNfcAttribute ||
                        currentView.ClassId == "BLEWriteSwitch")
                    {
                        currentView.IsVisible = true;
                    }
                    else
                    {
                        // Every child hidden in this pass is also passed to
                        // ResetValueInAttributeView, including headers and a hidden NFC toggle.
                        // Fields in a branch that turns off are therefore reset, not just hidden.
                        currentView.IsVisible = false;
                        ResetValueInAttributeView(currentView);
                    }
                }
            });
        }
        #endregion
    }
}
