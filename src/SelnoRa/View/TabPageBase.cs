/*
 * Shows or hides one page of a tab control by feature bits: the page stays only if a feature from
 * Feature() has its bit set in Register.AppCode. The constructor runs this check once and hooks
 * the control's selection event, so TabPageSelected runs whenever this page becomes the selected
 * tab. Enable and Disable later add or remove the page and keep mbIsEnabled in step.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using SelnoRa;
using SelnoRa.Framework;
using static SelnoRa.Framework.Modules;

namespace SelnoRa.View
{
  public abstract class TabPageBase
  {
    #region Private Variables
    private TabControl mTabControl;
    private TabPage mTabPage;
    private bool mbIsEnabled;

    /// <summary>
    /// Methods that need to be run given a tab change
    /// </summary>
    public abstract void TabPageSelected();
    protected abstract Feature[] Feature();
    #endregion

    #region Constructors
    public TabPageBase(TabControl aTabControl,TabPage aTabPage)
    {
      mTabControl = aTabControl;
      mTabPage = aTabPage;
      mTabControl.SelectedIndexChanged += new EventHandler(TabSelectedIndexChanged);

      // Disable if permission is not given
      if (mTabControl.TabPages.Contains(aTabPage))
      {
        bool bEnabled = false;

        // Feature value n tests bit n: a value of 3 gives mask 8, and an AppCode of 12 has that
        // bit, so the page stays. Feature() runs before the derived constructor body.
        foreach (Feature lFeature in Feature())
        {
          int lnFeature = (int)lFeature;

          if ((Register.AppCode & (1 << lnFeature)) != 0)
          {
            bEnabled = true;
            break;
          }

        }

        if (bEnabled)
          mbIsEnabled = true;
        else
          mTabControl.TabPages.Remove(aTabPage);
      }
    }
    #endregion

    private bool CheckFeature(Feature aFeature)
    {
      return true;
    }

    #region Public Properties
    public bool IsEnabled
    {
      get { return mbIsEnabled; }
    }

    public bool IsVisible
    {
      get { return mbIsEnabled && (mTabControl.SelectedTab == mTabPage); }
    }

    public TabPage Page
    {
      get { return mTabPage; }
    }
    #endregion

    #region Public Methods
    /// <summary>
    /// Ensures the tab is enabled
    /// </summary>
    public void Enable()
    {
      if (!mbIsEnabled)
      {
        foreach (Feature lFeature in Feature())
        {
          int lnFeature = (int)lFeature;

          if ((Register.AppCode & (1 << lnFeature)) != 0)
          {
            // Add appends, so a re-enabled page moves to the end of the tab strip.
            mTabControl.TabPages.Add(mTabPage);
            mbIsEnabled = true;
            break;
          }

        }
      }
    }

    public void Disable()
    {
      if (mbIsEnabled)
      {
        mTabControl.TabPages.Remove(mTabPage);
        mbIsEnabled = false;
      }
    }
    #endregion

    #region Protected Methods
    protected void SelectTab(int aTabIndex)
    {
      // An index outside the tab range is ignored without throwing.
      if ((aTabIndex >= 0) && (aTabIndex < mTabControl.TabCount))
      { 
        mTabControl.SelectedIndex = aTabIndex;
      }
    }

    protected void Select()
    {
      if (mbIsEnabled)
      {
        mTabControl.SelectedTab = mTabPage;
      }
    }

    #endregion

    #region Private Methods
    private void TabSelectedIndexChanged(object sender, EventArgs e)
    {
      // Every instance receives the event, but only the page now selected runs its hook.
      if (mTabControl.SelectedTab == mTabPage)
      {
        TabPageSelected();
      }
    }
    #endregion
  }
}
