/*
 * Checks that TemplateControl, hosted in a shown form, has a toolbar whose first item is the
 * "Update check" button with an image.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UpdateLib.Tests
{
    public class TemplateControlTests
    {
        [Fact]
        public void ShowsUpdateCheckButtonInForm()
        {
            using (Form form = new Form())
            {
                TemplateControl control = new TemplateControl();
                form.Controls.Add(control);
                form.Show();

                // Single throws unless exactly one ToolStrip is a direct child of the control.
                ToolStrip toolStrip = control.Controls.OfType<ToolStrip>().Single();
                ToolStripItem button = toolStrip.Items[0];
                Assert.Equal("Update check", button.Text);
                Assert.NotNull(button.Image);
                form.Close();
            }
        }
    }
}
