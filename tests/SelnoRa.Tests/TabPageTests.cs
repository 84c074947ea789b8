/*
 * Checks that tab pages gated by a feature leave their TabControl when that feature is
 * unavailable, and that the pages that stay can be selected, disabled and re-enabled. FeaturePage
 * ties the page titled Rally to NavigationRally and every other title to Base. It also writes each
 * title that reaches TabPageSelected into a list that all three pages share. The test adds all
 * pages to the control and shows the form before any FeaturePage is built, because the gating runs
 * as each FeaturePage is constructed.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using SelnoRa.Framework;
using SelnoRa.View;
using Xunit;

namespace SelnoRa.Tests
{
    public class TabPageTests
    {
        /// <summary>
        /// Thin page wrapper that turns the protected selection and feature hooks into things the
        /// test can watch and call.
        /// </summary>
        private class FeaturePage : TabPageBase
        {
            /// <summary>
            /// The same list is handed to every page, so its order shows the order in which the
            /// pages were selected across all of them.
            /// </summary>
            public readonly List<string> Selected;

            public FeaturePage(TabControl tabs, TabPage page, List<string> selected)
                : base(tabs, page)
            {
                Selected = selected;
            }

            public override void TabPageSelected()
            {
                // Records the title each time the base class reports this page as selected.
                Selected.Add(Page.Text);
            }

            // Called from the base constructor, so it works from the page alone
            protected override Modules.Feature[] Feature()
            {
                return new[] { Page.Text == "Rally" ? Modules.Feature.NavigationRally : Modules.Feature.Base };
            }

            /// <summary>
            /// Makes the protected Select callable from the test.
            /// </summary>
            public void Show()
            {
                Select();
            }
        }

        [Fact]
        public void UnlicensedPagesAreRemovedAndTheOthersSelectable()
        {
            var selected = new List<string>();
            var tabs = new TabControl();
            var basePage = new TabPage("Base");
            var rallyPage = new TabPage("Rally");
            var otherPage = new TabPage("Other");
            tabs.TabPages.AddRange(new[] { basePage, rallyPage, otherPage });
            using (var form = new Form())
            {
                form.Controls.Add(tabs);
                form.Show();

                var basePageTab = new FeaturePage(tabs, basePage, selected);
                var rally = new FeaturePage(tabs, rallyPage, selected);
                var other = new FeaturePage(tabs, otherPage, selected);

                // The Rally page is expected to be gone as soon as it is constructed under code 1,
                // so nothing else has to be called to apply the licence.
                Assert.Equal(1, Register.AppCode);
                Assert.False(rally.IsEnabled);
                Assert.False(tabs.TabPages.Contains(rallyPage));
                Assert.True(basePageTab.IsEnabled);
                // Three pages were added and only Rally was dropped, which leaves two.
                Assert.Equal(2, tabs.TabCount);

                other.Show();
                Assert.True(other.IsVisible);
                Assert.Equal(new[] { "Other" }, selected);
                basePageTab.Show();
                Assert.Equal(new[] { "Other", "Base" }, selected);

                basePageTab.Disable();
                Assert.False(basePageTab.IsEnabled);
                Assert.False(tabs.TabPages.Contains(basePage));
                basePageTab.Enable();
                Assert.True(basePageTab.IsEnabled);
                // A re-enabled page is expected to go back at the end of the strip, not at its
                // first place.
                Assert.Same(basePage, tabs.TabPages[tabs.TabCount - 1]);
                rally.Enable();
                // Enable does not bypass the feature check, so the unlicensed page stays out.
                Assert.False(tabs.TabPages.Contains(rallyPage));
            }
        }
    }
}
