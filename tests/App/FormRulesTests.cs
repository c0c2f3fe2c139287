/*
 * Reads the sample forms with XmlSerializer into FeatureDefinition, sometimes after editing their
 * XML tree in memory, and asserts what FeatureDefinition.IsValid and HasUnknown,
 * AttributeItem.IsValid and ConditionalEvaluator return. Each call to ReadForm reads a fresh copy
 * of the file, so a change made for one assertion never reaches another, and the files on disk are
 * never written. Attribute and Node find XML elements by their ID attribute for editing. Answer
 * and Conditional find the same items on the deserialized form for evaluation. The forms folder is
 * looked up once, in a static initializer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Xunit;

namespace App.Tests
{
    // The rules of a form, through the app's own classes: the forms are read from the sample form XML
    // the way ProjectItem.ReadFeatureClasses reads them (XmlSerializer of FeatureDefinition), checked by
    // FeatureDefinition.IsValid/HasUnknown, their attribute values by AttributeItem.IsValid, and their
    // conditional nodes by ConditionalEvaluator.
    public class FormRulesTests
    {
        /// <summary>
        /// Each form ID picks the file FeatureClass.&lt;id&gt;.xml, and the first theory also
        /// expects the form read from that file to carry the same FeatureClassID.
        /// </summary>
        const int TreeForm = 11, FenceForm = 12, FieldForm = 13;

        /// <summary>
        /// Set when the class is first used. If no folder is found, the static initializer throws,
        /// so every test here fails with a TypeInitializationException that wraps the
        /// DirectoryNotFoundException.
        /// </summary>
        static readonly string s_FormsFolder = FindFormsFolder();

        static string FindFormsFolder()
        {
            // Walks from the test output folder up to the file system root and takes the nearest
            // ancestor that holds stubs/WebService/data/forms, so the tests run from any build
            // output folder under the repository.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var forms = Path.Combine(dir.FullName, "stubs", "WebService", "data", "forms");
                if (Directory.Exists(forms))
                {
                    return forms;
                }
            }
            throw new DirectoryNotFoundException("stubs/WebService/data/forms");
        }

        /// <summary>
        /// Loads the raw XML as a tree, so that a test can change it before it is deserialized.
        /// </summary>
        static XDocument FormXml(int formId)
        {
            return XDocument.Load(Path.Combine(s_FormsFolder, $"FeatureClass.{formId}.xml"));
        }

        static FeatureDefinition Read(XDocument xml)
        {
            // Turns the edited tree back into text and deserializes it through the same
            // XmlSerializer path as an unedited file, so an edit is read exactly as if the file
            // held it.
            using (var reader = new StringReader(xml.ToString()))
            {
                return (FeatureDefinition)new XmlSerializer(typeof(FeatureDefinition)).Deserialize(reader);
            }
        }

        static FeatureDefinition ReadForm(int formId, Action<XElement> change = null)
        {
            // Without a change, the file streams straight into the serializer. With one, the file
            // is loaded as an XDocument, the change mutates its root in place, and the form is
            // read from that edited copy.
            if (change == null)
            {
                using (var reader = new StreamReader(Path.Combine(s_FormsFolder, $"FeatureClass.{formId}.xml")))
                {
                    return (FeatureDefinition)new XmlSerializer(typeof(FeatureDefinition)).Deserialize(reader);
                }
            }
            var xml = FormXml(formId);
            change(xml.Root);
            return Read(xml);
        }

        static XElement Attribute(XElement form, int id)
        {
            // Single throws unless exactly one Attribute element has the ID. The int cast also
            // throws on an element that has no ID attribute.
            return form.Element("Attributes").Elements("Attribute").Single(a => (int)a.Attribute("ID") == id);
        }

        static XElement Node(XElement form, int id)
        {
            // Searches every descendant, not just the top level, so a node nested inside another
            // node is found too. Single still requires the ID to be unique across the whole tree.
            return form.Descendants("Node").Single(n => (int)n.Attribute("ID") == id);
        }

        static AttributeItem Answer(FeatureDefinition form, int attributeId, object value)
        {
            // Pairs a value with the deserialized definition of that attribute, which is the shape
            // in which AttributeItem.IsValid and ConditionalEvaluator see an answer.
            return new AttributeItem(attributeId, form.Attributes.Single(a => a.ID == attributeId), value);
        }

        static FormConditionalDefinition Conditional(FeatureDefinition form, int nodeId)
        {
            // Single throws unless exactly one entry of the form's Form list has the ID.
            return form.Form.Single(n => n.ID == nodeId).Conditional;
        }

        /// <summary>
        /// Each sample must deserialize to its own ID, geometry and attribute count. Every
        /// attribute format must be recognized (neither Unknown nor None), and the form must be
        /// valid with nothing unknown. The other tests edit these baselines, so a failure here
        /// explains failures there.
        /// </summary>
        [Theory]
        [InlineData(TreeForm, GeometryType.Point, 10)]
        [InlineData(FenceForm, GeometryType.Line, 7)]
        [InlineData(FieldForm, GeometryType.Polygon, 7)]
        public void TheSampleFormsReadAsValidFormsWithNothingUnknown(int formId, GeometryType geometry, int attributeCount)
        {
            var form = ReadForm(formId);

            Assert.Equal((formId, geometry, attributeCount), (form.FeatureClassID, form.Geometry, form.Attributes.Count));
            Assert.DoesNotContain(form.Attributes, a => a.Format == AttributeFormat.Unknown || a.Format == AttributeFormat.None);
            Assert.True(form.IsValid());
            Assert.False(form.HasUnknown());
        }

        [Fact]
        public void AFormIsInvalidWhenItsAttributesOrNodesDoNotHoldTogether()
        {
            // Two attributes with one ID
            Assert.False(ReadForm(TreeForm, f => f.Element("Attributes").Add(new XElement(Attribute(f, 2)))).IsValid());
            // A node showing an attribute the form does not have, or a deleted one
            Assert.False(ReadForm(TreeForm, f => Node(f, 3).Element("Attribute").SetAttributeValue("AttributeID", 42)).IsValid());
            Assert.False(ReadForm(TreeForm, f => Attribute(f, 2).SetAttributeValue("Deleted", "true")).IsValid());
            // A condition testing a hidden attribute (the label moved off it), and a conditional node inside another one
            void LabelOnNotes(XElement form) => form.Element("Symbology").Element("Label").SetAttributeValue("AttributeID", 4);
            // This valid baseline is needed: it shows that hiding attribute 1 is what breaks the
            // form in the next case, not the label move itself.
            Assert.True(ReadForm(FenceForm, LabelOnNotes).IsValid());
            Assert.False(ReadForm(FenceForm, f =>
            {
                LabelOnNotes(f);
                Attribute(f, 1).SetAttributeValue("Hidden", "true");
            }).IsValid());
            Assert.False(ReadForm(FieldForm, f => Node(f, 4).ReplaceWith(new XElement(Node(f, 3)))).IsValid());
            // A header without text
            Assert.False(ReadForm(TreeForm, f => Node(f, 1).Descendants("Translation").Single().SetAttributeValue("Text", " ")).IsValid());
        }

        [Fact]
        public void AnAttributeDefinitionIsInvalidOutsideItsLimits()
        {
            // Metadata a geometry cannot give: an area on a point, a latitude on a line
            Assert.False(ReadForm(TreeForm, f => Attribute(f, 6).Element("Metadata").SetAttributeValue("Info", "Area")).IsValid());
            Assert.False(ReadForm(FenceForm, f => Attribute(f, 6).Element("Metadata").SetAttributeValue("Info", "LatY")).IsValid());
            // Length on the polygon form is accepted, the counterpart to the point and line cases
            // refused above.
            Assert.True(ReadForm(FieldForm, f => Attribute(f, 6).Element("Metadata").SetAttributeValue("Info", "Length")).IsValid());

            // The NFC index of a tag record lies in 0..999, and is not shared
            Assert.False(ReadForm(TreeForm, f => Attribute(f, 2).SetAttributeValue("NFCIndex", 1000)).IsValid());
            // 999 passes and 1000 fails, so the top of the NFC range is inclusive.
            Assert.True(ReadForm(TreeForm, f => Attribute(f, 2).SetAttributeValue("NFCIndex", 999)).IsValid());
            // Both values are inside the range, so only the sharing of index 3 can make this form
            // invalid.
            Assert.False(ReadForm(TreeForm, f =>
            {
                Attribute(f, 1).SetAttributeValue("NFCIndex", 3);
                Attribute(f, 2).SetAttributeValue("NFCIndex", 3);
            }).IsValid());

            // A media is named after an attribute that can name it (a number, a text), not after a yes/no
            Assert.False(ReadForm(TreeForm, f => Attribute(f, 5).Element("Picture").SetAttributeValue("ExportNameAttributeID", 3)).IsValid());
            // Attribute 3 is the tree form's yes/no and attribute 2 is its number (Height, a
            // Double), so only attribute 2 may name the picture.
            Assert.True(ReadForm(TreeForm, f => Attribute(f, 5).Element("Picture").SetAttributeValue("ExportNameAttributeID", 2)).IsValid());

            // A barcode is a single line, and cannot be remembered from the last answer
            void MakeBarcode(XElement form) => Attribute(form, 4).Element("Text").SetAttributeValue("Barcode", "true");
            // Setting Barcode alone fails while the text stays multi-line. Turning MultiLines off
            // makes it valid, and adding RememberLastAnswer breaks it again.
            Assert.False(ReadForm(FenceForm, MakeBarcode).IsValid());
            Assert.True(ReadForm(FenceForm, f =>
            {
                MakeBarcode(f);
                Attribute(f, 4).Element("Text").SetAttributeValue("MultiLines", "false");
            }).IsValid());
            Assert.False(ReadForm(FenceForm, f =>
            {
                MakeBarcode(f);
                Attribute(f, 4).Element("Text").SetAttributeValue("MultiLines", "false");
                Attribute(f, 4).SetAttributeValue("RememberLastAnswer", "true");
            }).IsValid());
        }

        [Fact]
        public void AYesNoTextIsAChoiceOfExactlyTwoValuesWithNoLengthOrPattern()
        {
            // Replaces the whole Text element of the fence's attribute 4, dropping its Length and
            // any other settings, with a Boolean text whose DataDomain lists the given values.
            void MakeYesNo(XElement form, params string[] values)
            {
                Attribute(form, 4).Element("Text").ReplaceWith(new XElement("Text", new XAttribute("Boolean", "true"),
                    new XElement("DataDomain", values.Select(v => new XElement("Value", v)))));
            }

            // Exactly two values pass and a third fails. A Length or a Regex added to the valid
            // two-value text also fails.
            Assert.True(ReadForm(FenceForm, f => MakeYesNo(f, "Yes", "No")).IsValid());
            Assert.False(ReadForm(FenceForm, f => MakeYesNo(f, "Yes", "No", "Maybe")).IsValid());
            Assert.False(ReadForm(FenceForm, f =>
            {
                MakeYesNo(f, "Yes", "No");
                Attribute(f, 4).Element("Text").Add(new XElement("Length", new XAttribute("Min", 0), new XAttribute("Max", 3)));
            }).IsValid());
            Assert.False(ReadForm(FenceForm, f =>
            {
                MakeYesNo(f, "Yes", "No");
                Attribute(f, 4).Element("Text").SetAttributeValue("Regex", "^Y");
            }).IsValid());
        }

        [Fact]
        public void TheSymbologyMustFitTheGeometryAndItsConditionalFillAChoiceList()
        {
            // Point symbols are scaled 4..100; a line is drawn automatically, not as a circle
            Assert.False(ReadForm(TreeForm, f => f.Element("Symbology").Element("Shape").SetAttributeValue("Scale", 101)).IsValid());
            Assert.False(ReadForm(FenceForm, f => f.Element("Symbology").Element("Shape").SetAttributeValue("DrawForm", "Circle")).IsValid());
            // The label is a visible attribute of the form
            Assert.False(ReadForm(FieldForm, f => f.Element("Symbology").Element("Label").SetAttributeValue("AttributeID", 42)).IsValid());

            // The fill of a point follows one value of the choice each: only EQ, and no value twice
            var fills = new Func<XElement, IEnumerable<XElement>>(f => f.Descendants("ConditionalNode"));
            // The ConditionalNode elements are the fill entries. Switching the first entry to NE,
            // or setting the last entry's value to Maple, must invalidate the form under the rule
            // above.
            Assert.False(ReadForm(TreeForm, f => fills(f).First().SetAttributeValue("Operator", "NE")).IsValid());
            Assert.False(ReadForm(TreeForm, f => fills(f).Last().SetAttributeValue("RightValue", "Maple")).IsValid());
        }

        [Fact]
        public void NamesTheAppDoesNotKnowMakeTheFormHaveUnknownsWithoutBreakingIt()
        {
            // A newer server may send formats, node kinds, operators or metadata this version does not know
            var withUnknowns = new Action<XElement>[]
            {
                f => Attribute(f, 2).SetAttributeValue("Format", "Signature"),
                f => Node(f, 3).SetAttributeValue("Format", "Page"),
                f => Node(f, 5).Descendants("ConditionItem").Single().SetAttributeValue("Operator", "StartsWith"),
                f => Attribute(f, 7).Element("Metadata").SetAttributeValue("Info", "Altimeter"),
                f => f.Element("Symbology").Element("Shape").SetAttributeValue("DrawForm", "Hexagon"),
                f => f.Element("Symbology").Descendants("ConditionalNode").First().SetAttributeValue("Operator", "Between"),
                f => f.SetAttributeValue("Geometry", "MultiPoint"),
            };

            // Each change is applied to its own fresh read of the tree form, so each unknown is
            // checked alone. The form must report HasUnknown yet stay valid, unlike the edits in
            // the earlier tests, such as a Circle on a line.
            foreach (var change in withUnknowns)
            {
                var form = ReadForm(TreeForm, change);
                Assert.True(form.HasUnknown());
                Assert.True(form.IsValid());
            }
        }

        [Fact]
        public void ARequiredAttributeNeedsAnAnswerAndAnOptionalOneDoesNot()
        {
            var tree = ReadForm(TreeForm);

            // Species is required (NullPermitted="false"); an empty text is no answer
            Assert.False(Answer(tree, 1, null).IsValid);
            // An empty string counts as no answer, so a required text fails just as it does with
            // null.
            Assert.False(Answer(tree, 1, "").IsValid);
            Assert.True(Answer(tree, 1, "Oak").IsValid);
            // Height is optional
            Assert.True(Answer(tree, 2, null).IsValid);
            // A metadata attribute is never typed in, so it is valid without a value
            Assert.True(Answer(tree, 7, null).IsValid);
        }

        [Fact]
        public void ATextRespectsItsLengthAndAChoiceItsList()
        {
            var fence = ReadForm(FenceForm);
            // 500 characters pass and 501 fail, so the sample's maximum length is inclusive.
            Assert.True(Answer(fence, 4, new string('x', 500)).IsValid);
            Assert.False(Answer(fence, 4, new string('x', 501)).IsValid);

            // Descendants finds the Length element wherever it sits under the attribute. A minimum
            // of 10 then rejects "too short" (9 characters) and accepts "long enough" (11).
            var fenceWithMinimum = ReadForm(FenceForm, f => Attribute(f, 4).Descendants("Length").Single().SetAttributeValue("Min", 10));
            Assert.False(Answer(fenceWithMinimum, 4, "too short").IsValid);
            Assert.True(Answer(fenceWithMinimum, 4, "long enough").IsValid);

            var tree = ReadForm(TreeForm);
            Assert.True(Answer(tree, 1, "Pine").IsValid);
            Assert.False(Answer(tree, 1, "Birch").IsValid);
            // Choice matching is case-sensitive: "oak" is refused where "Oak" passes.
            Assert.False(Answer(tree, 1, "oak").IsValid);
        }

        [Fact]
        public void ANumberRespectsItsRangeAndItsChoiceList()
        {
            var tree = ReadForm(TreeForm);
            // Height accepts 0 and 100 and refuses 100.1 and -0.5, so both ends of its range are
            // inclusive.
            Assert.True(Answer(tree, 2, 0.0).IsValid);
            Assert.True(Answer(tree, 2, 100.0).IsValid);
            Assert.False(Answer(tree, 2, 100.1).IsValid);
            Assert.False(Answer(tree, 2, -0.5).IsValid);

            // A DataDomain added to the Double limits answers to the listed values: 7.5 passes,
            // while 6.0 fails even though it lies inside the range.
            var withChoices = ReadForm(TreeForm, f => Attribute(f, 2).Element("Double").Add(
                new XElement("DataDomain", new XElement("Value", "5"), new XElement("Value", "7.5"))));
            Assert.True(Answer(withChoices, 2, 7.5).IsValid);
            Assert.False(Answer(withChoices, 2, 6.0).IsValid);
        }

        [Fact]
        public void AConditionComparesAnEmptyAnswerLikeAnyValueAndIsUndecidedOnlyWhenItCannotBeEvaluated()
        {
            var tree = ReadForm(TreeForm);
            var fence = ReadForm(FenceForm);
            bool? OnTree(ConditionItem item, int attributeId, object value)
            {
                // Evaluates one item against one answer. The evaluator returns true, false, or
                // null when the condition is undecided.
                return ConditionalEvaluator.EvaluateCondition(new Collection<ConditionItem> { item }, new List<AttributeItem> { Answer(tree, attributeId, value) });
            }

            // Tree: the acorns are asked when the species is Oak; Fence: the notes when the material is not wire
            var isOak = Conditional(tree, 5).ConditionItems.Single();
            // The fence's whole condition list on node 5 is used. The test relies only on Wood
            // giving true and Wire giving false.
            var notWire = Conditional(fence, 5).ConditionItems;
            Assert.True(OnTree(isOak, 1, "Oak"));
            Assert.False(OnTree(isOak, 1, "Pine"));
            Assert.True(ConditionalEvaluator.EvaluateCondition(notWire, new List<AttributeItem> { Answer(fence, 1, "Wood") }));
            Assert.False(ConditionalEvaluator.EvaluateCondition(notWire, new List<AttributeItem> { Answer(fence, 1, "Wire") }));

            // An empty answer (none yet, or an emptied text) is decided: it equals only an empty text, and comes before any value
            foreach (var empty in new object[] { null, "" })
            {
                // For null and for an empty text alike, EQ Oak is false, not-wire is true, EQ ""
                // is true, NE "" is false, LT Maple is true because empty sorts first, Contains
                // "a" is false and IsEmpty is true. None of these is undecided.
                Assert.False(OnTree(isOak, 1, empty));
                Assert.True(ConditionalEvaluator.EvaluateCondition(notWire, new List<AttributeItem> { Answer(fence, 1, empty) }));
                Assert.True(OnTree(new ConditionItem(1, ConditionOperator.EQ, ""), 1, empty));
                Assert.False(OnTree(new ConditionItem(1, ConditionOperator.NE, ""), 1, empty));
                Assert.True(OnTree(new ConditionItem(1, ConditionOperator.LT, "Maple"), 1, empty));
                Assert.False(OnTree(new ConditionItem(1, ConditionOperator.Contains, "a"), 1, empty));
                Assert.True(OnTree(new ConditionItem(1, ConditionOperator.IsEmpty), 1, empty));
            }
            // ...for a number too, against a number
            Assert.False(OnTree(new ConditionItem(2, ConditionOperator.GE, "2.5"), 2, null));
            Assert.True(OnTree(new ConditionItem(2, ConditionOperator.NE, "2.5"), 2, null));

            // Undecided: the attribute not in the feature, an unknown operator, a right value not of the attribute's type (answered or not)
            Assert.Null(OnTree(isOak, 2, 3.0));
            // An Unknown operator is undecided even when the value matches. A right value that
            // does not parse as the attribute's type ("tall" against a number, "yes" against
            // attribute 3) is undecided whether or not the attribute is answered.
            Assert.Null(OnTree(new ConditionItem(1, ConditionOperator.Unknown, "Oak"), 1, "Oak"));
            Assert.Null(OnTree(new ConditionItem(2, ConditionOperator.EQ, "tall"), 2, 3.0));
            Assert.Null(OnTree(new ConditionItem(2, ConditionOperator.GT, "tall"), 2, null));
            Assert.Null(OnTree(new ConditionItem(3, ConditionOperator.EQ, "yes"), 3, null));
        }

        [Fact]
        public void ConditionsCompareAsTheirAttributeTypesAndAllItemsMustHold()
        {
            // Adds two items to node 3's existing condition on the field form: yield (attribute 3)
            // at least 2.5, and attribute 2 equal to true. All items must hold for the condition
            // to be true.
            var field = ReadForm(FieldForm, f => Node(f, 3).Element("Conditional").Element("ConditionItems").Add(
                new XElement("ConditionItem", new XAttribute("LeftAttributeID", 3), new XAttribute("Operator", "GE"), new XAttribute("RightValue", "2.5")),
                new XElement("ConditionItem", new XAttribute("LeftAttributeID", 2), new XAttribute("Operator", "EQ"), new XAttribute("RightValue", "true"))));
            var sown = Conditional(field, 3).ConditionItems;

            List<AttributeItem> Answers(string crop, double? yield, bool? irrigated)
            {
                return new List<AttributeItem> { Answer(field, 1, crop), Answer(field, 3, yield), Answer(field, 2, irrigated) };
            }

            // Wheat and Corn both satisfy the node's own crop item. With a yield of 2.5, the GE
            // item holds exactly at its bound.
            Assert.True(ConditionalEvaluator.EvaluateCondition(sown, Answers("Wheat", 2.5, true)));
            Assert.True(ConditionalEvaluator.EvaluateCondition(sown, Answers("Corn", 10, true)));
            // Numbers compare as numbers (10 > 2.5, though "10" < "2.5" as texts)
            Assert.False(ConditionalEvaluator.EvaluateCondition(sown, Answers("Wheat", 2.4, true)));
            Assert.False(ConditionalEvaluator.EvaluateCondition(sown, Answers("Wheat", 3, false)));
            // An unanswered number is not at least 2.5
            Assert.False(ConditionalEvaluator.EvaluateCondition(sown, Answers("Wheat", null, true)));
            // One false item decides, even beside one that cannot be evaluated (its attribute missing); otherwise that one leaves it undecided
            var withoutYield = Answers("Fallow", null, true).Where(a => a.Id != 3).ToList();
            // Fallow fails the crop item, so the result is false even though yield is absent.
            Assert.False(ConditionalEvaluator.EvaluateCondition(sown, withoutYield));
            // Changes the crop in place on the same AttributeItem. Attribute 2 stays true and
            // attribute 3 is still absent, so only the item that cannot be evaluated remains and
            // the result is null.
            withoutYield[0].AttributeValue = "Wheat";
            Assert.Null(ConditionalEvaluator.EvaluateCondition(sown, withoutYield));

            // Emptiness is decided on an unanswered attribute
            var empty = new Collection<ConditionItem> { new ConditionItem(3, ConditionOperator.IsEmpty) };
            // Only the IsEmpty item is evaluated here: a null yield gives true and a yield of 1
            // gives false.
            Assert.True(ConditionalEvaluator.EvaluateCondition(empty, Answers("Wheat", null, null)));
            Assert.False(ConditionalEvaluator.EvaluateCondition(empty, Answers("Wheat", 1, null)));
        }

        [Fact]
        public void TheConditionalFillOfAPointPicksTheValueOfItsNode()
        {
            // ConditionalFill holds entries, each with an Operator, a RightValue and a Fill, read
            // from the tree form's Symbology.
            var fill = ReadForm(TreeForm).Symbology.ConditionalFill;

            string FillFor(string species)
            {
                // Takes the first entry whose single condition is true for the species text. With
                // no match the result is null, so Birch and the empty text get no fill color.
                return fill.Conditions.FirstOrDefault(n => ConditionalEvaluator.EvaluateSingleCondition(species, n.Operator, n.RightValue) == true)?.Fill.HexColor;
            }

            Assert.Equal("#8D6E63", FillFor("Oak"));
            Assert.Equal("#2E7D32", FillFor("Pine"));
            Assert.Null(FillFor("Birch"));
            Assert.Null(FillFor(""));
        }
    }
}
