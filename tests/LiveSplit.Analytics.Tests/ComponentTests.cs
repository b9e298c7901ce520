/*
 * Checks the component as loaded by Host.Load. The tests confirm that the assembly attribute leads
 * to a factory that makes an AnalyticsComponent, that settings read by SetSettings come back
 * unchanged from GetSettings, and that edits made in the settings control reach the written XML.
 */
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using LiveSplit.Model;
using LiveSplit.UI;
using Xunit;

namespace LiveSplit.Analytics.Tests
{
    public class ComponentTests
    {
        [Fact]
        public void Factory_found_through_the_assembly_attribute_creates_the_component()
        {
            using (var component = Host.Load(new LiveSplitState(), Host.Settings()))
            {
                Assert.IsType<AnalyticsComponent>(component);
                Assert.Equal("LSS Auto-Upload", component.ComponentName);
            }
        }

        [Fact]
        public void Settings_make_a_round_trip_and_an_unknown_precision_keeps_the_value()
        {
            using (var component = Host.Load(new LiveSplitState(), Host.Settings("abc", false, true, false, 1)))
            {
                var written = component.GetSettings(new XmlDocument());
                // The written XML must equal the input exactly, including element order and the
                // "True"/"False" spelling of the flags.
                Assert.Equal(Host.Settings("abc", false, true, false, 1).OuterXml, written.OuterXml);

                // The first SetSettings stored precision 1, and 7 is expected to be refused,
                // leaving 1 in place.
                component.SetSettings(Host.Settings("abc", precision: 7));
                Assert.Equal("1", component.GetSettings(new XmlDocument())["TimePrecision"].InnerText);
            }
        }

        [Fact]
        public void Editing_the_settings_control_changes_what_is_written()
        {
            using (var component = Host.Load(new LiveSplitState(), Host.Settings("")))
            {
                var control = component.GetSettingsControl(LayoutMode.Vertical);
                // These lookups rely on the control's layout: exactly one TextBox and one
                // ComboBox, and the first CheckBox being the auto-upload switch.
                control.Controls.OfType<TextBox>().Single().Text = "typed-key";
                control.Controls.OfType<CheckBox>().First().Checked = false;
                control.Controls.OfType<ComboBox>().Single().SelectedIndex = 4;

                var written = component.GetSettings(new XmlDocument());
                Assert.Equal("typed-key", written["ApiKey"].InnerText);
                Assert.Equal("False", written["AutoUpload"].InnerText);
                // Combo index 4 is expected to be written as precision 3, which fixes the mapping
                // from list position to value.
                Assert.Equal("3", written["TimePrecision"].InnerText);
            }
        }
    }
}
