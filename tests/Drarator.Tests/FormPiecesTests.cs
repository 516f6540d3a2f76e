/*
 * Unit tests of the form's building blocks that need no site host. They cover the text form of a
 * control's settings and its older brace format, key-value and CSV conversions, control tree
 * searches, cart listings built from order lines, and enum descriptions. Each test builds its
 * input in memory and checks the result directly.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Web.UI.WebControls;
using Asi.Soa.Commerce.DataContracts;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Events.DataContracts;
using Drarator.FlexibleFormz;
using Drarator.FlexibleFormz.Global;
using Xunit;
using ControlCollection = Drarator.FlexibleFormz.CoDefinition.ControlCollection;

namespace Drarator.Tests
{
    public class FormPiecesTests
    {
        [Fact]
        public void ControlSettingsTextParsesBackToTheSameSettings()
        {
            var control = new ControlCollection("Your name", CoDefinition.TextBox, true, "a;b")
            {
                SpParameter = "@Name", StoredProcedure = "sp_Save", MaxFileSize = 5, ReadOnly = true, ReloadValue = true, DataAttributes = "data-x=1"
            };

            // ToString writes each setting as text, and the string constructor reads it back. The
            // ControlId created by the first constructor must survive the trip.
            var parsed = new ControlCollection(control.ToString());

            Assert.Equal(control.ControlId, parsed.ControlId);
            Assert.Equal("Your name", parsed.Label);
            Assert.Equal(CoDefinition.TextBox, parsed.Type);
            Assert.True(parsed.Required);
            Assert.Equal("a;b", parsed.Values);
            Assert.Equal("@Name", parsed.SpParameter);
            Assert.Equal("sp_Save", parsed.StoredProcedure);
            Assert.Equal(5, parsed.MaxFileSize);
            // PositionCaption is not set here, yet it reads back as 3.
            Assert.Equal(3, parsed.PositionCaption);
            Assert.True(parsed.ReadOnly);
            Assert.True(parsed.ReloadValue);
            Assert.Equal("data-x=1", parsed.DataAttributes);
        }

        [Fact]
        public void OlderBraceFormatParsesAndLeavesLaterFieldsAtDefaults()
        {
            var id = System.Guid.NewGuid();
            // Twenty brace-wrapped fields split by colons: field 1 is the id, 2 the label, 3 the
            // type, 5 the length, 14 the procedure parameter and 20 the caption position.
            var old = "{" + id + "}:{Email}:{TextBox}:{true}:{50}:{}:{}:{}:{}:{}:{Caption}:{}:{email}:{@Email}:{}:{}:{0}:{css}:{false}:{2}";

            var parsed = new ControlCollection(old);

            Assert.Equal(id, parsed.ControlId);
            Assert.Equal("Email", parsed.Label);
            Assert.Equal(50, parsed.Length);
            Assert.Equal("@Email", parsed.SpParameter);
            Assert.Equal(2, parsed.PositionCaption);
            // Settings this format does not carry, such as ShowHide and ReadOnly, keep their
            // defaults.
            Assert.Null(parsed.ShowHide);
            Assert.False(parsed.ReadOnly);
        }

        [Fact]
        public void KeyValueConversionCarriesEveryPair()
        {
            // A key with several values gives one pair per value, in order.
            var pairs = new NameValueCollection { { "a", "1" }, { "b", "2" }, { "b", "3" }, { "b", "4" } }.ToZenKeyValuePair();
            var fromDictionary = new Dictionary<string, string> { { "c", "3" } }.ToZenKeyValuePair();

            // Null entries are skipped before comparing.
            Assert.Equal(new[] { "a=1", "b=2", "b=3", "b=4" }, pairs.Where(p => p != null).Select(p => p.Key + "=" + p.Value));
            Assert.Equal(new[] { "c=3" }, fromDictionary.Where(p => p != null).Select(p => p.Key + "=" + p.Value));
        }

        [Fact]
        public void CsvQuotesFieldsHoldingTheSeparatorAQuoteOrALineBreak()
        {
            // Each tuple becomes a row, and the tuple's item names make the header.
            var csv = Extensions.ToCsv(";", new[] { ("a;b", "say \"hi\""), ("two\nlines", "plain") });

            var nl = System.Environment.NewLine;
            // Fields holding the separator or a quote are quoted, with inner quotes doubled. The
            // embedded "\n" stays as it is inside quotes, while each row ends with
            // Environment.NewLine.
            Assert.Equal("Item1;Item2" + nl + "\"a;b\";\"say \"\"hi\"\"\"" + nl + "\"two\nlines\";plain" + nl, csv);
        }

        [Fact]
        public void FindDescendantsWalksTheWholeTreeParentFirst()
        {
            var root = new Panel();
            var outer = new Panel { ID = "outer" };
            var first = new TextBox { ID = "first" };
            var inner = new Panel { ID = "inner" };
            var second = new TextBox { ID = "second" };
            root.Controls.Add(outer);
            outer.Controls.Add(first);
            outer.Controls.Add(inner);
            inner.Controls.Add(second);

            // The root itself is not included, and outer comes before inner because a parent is
            // visited before its children.
            Assert.Equal(new[] { "outer", "inner" }, root.FindDescendants<Panel>().Select(c => c.ID));
            Assert.Equal(new[] { "first", "second" }, root.FindDescendants<TextBox>().Select(c => c.ID));
            // FindAncestor from second finds inner first, then outer.
            Assert.Same(outer, second.FindAncestor<Panel>().FindAncestor<Panel>());
        }

        [Fact]
        public void CartListingsFlattenBundlesToTheirLines()
        {
            var pounds = new CurrencyData { CurrencyCode = "GBP" };
            OrderLineData Line(string code, decimal price) => new OrderLineData
            {
                Item = new ItemSummaryData { ItemCode = code }, UnitPrice = new MonetaryAmountData(price, pounds), QuantityOrdered = new QuantityData(2)
            };
            var bundle = new OrderLineData { ChildOrderLines = new OrderLineDataCollection { Line("B-1", 1m), Line("B-2", 2m) } };
            var ticket = new EventOrderLineData { Event = new EventSummaryData { EventId = "CONF" }, UnitPrice = new MonetaryAmountData(10m, pounds), QuantityOrdered = new QuantityData(1) };

            // The bundle line itself is dropped and its two children are listed in its place,
            // followed by the single line and the event ticket.
            var listings = new CartListing().GetCartListings(new OrderLineDataCollection { bundle, Line("SINGLE", 3m), ticket });

            // The event line takes its code from EventId and its type from being an event. Prices
            // print as plain decimals, so 1m gives "1".
            Assert.Equal(new[] { "B-1:Order:1", "B-2:Order:2", "SINGLE:Order:3", "CONF:Event:10" },
                         listings.Select(l => l.ProductCode + ":" + l.Type + ":" + l.UnitPrice));
            Assert.All(listings, l => Assert.Same(pounds, l.Currency));
        }

        private enum Colour
        {
            [Description("Bright red")] Red,
            Green
        }

        [Fact]
        public void EnumsGiveTheirDescriptionsAndValues()
        {
            Assert.Equal("Bright red", Colour.Red.ToDescription());
            Assert.Equal("Green", Colour.Green.ToDescription());
            // Of pairs each member's int value with its name, not its description.
            Assert.Equal(new[] { new KeyValuePair<int, string>(0, "Red"), new KeyValuePair<int, string>(1, "Green") }, EnumList.Of<Colour>());
        }
    }
}
