using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using TelroVo.SPChainGang.Core.ExtensionMethods;
using TelroVo.SPChainGang.Core.Util;

namespace TelroVo.SPChainGang.Web.UserControls {
  /// <summary>
  /// The class that defines the code-behind for the ListPicker.ascx control.
  /// </summary>
  public class ListPicker : UserControl {
    #region Controls
    /// <summary>
    /// The label that shows the caption.
    /// </summary>
    protected Label CaptionLabel;

    /// <summary>
    /// The drop-down that lists the available lists.
    /// </summary>
    protected DropDownList ListDropDown;
    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="ListPicker"/> class.
    /// </summary>
    public ListPicker() {
      SiteCollectionId = Guid.Empty;
      // The default filter accepts every list, so ListFilter is never null unless a caller sets it
      // so.
      ListFilter = delegate { return true; };
    }
    #endregion

    #region Properties
    /// <summary>
    /// Gets or sets the <see cref="Guid"/> of the SharePoint site collection.
    /// </summary>
    /// <value>
    /// The unique ID of the <see cref="SPSite"/>.
    /// </value>
    public Guid SiteCollectionId { get; set; }

    /// <summary>
    /// Gets or sets a filter for the available lists.
    /// </summary>
    /// <value>
    /// The list filter function.
    /// </value>
    public Func<SPList, bool> ListFilter { get; set; }

    /// <summary>
    /// Gets or sets the text for the caption.
    /// </summary>
    /// <value>
    /// The text value for the caption.
    /// </value>
    public string Caption {
      get { return SPEncode.HtmlDecode(CaptionLabel.Text); }

      // The text is stored encoded and decoded on read, so Caption returns what was assigned.
      set { CaptionLabel.Text = SPEncode.HtmlEncode(value); }
    }

    /// <summary>
    /// Gets or sets the selected list ID.
    /// </summary>
    /// <value>
    /// The unique ID for the current <see cref="SPList"/>.
    /// </value>
    public Guid SelectedListId {
      get {
        // If there is no selected value, return Guid.Empty
        if (ListDropDown.SelectedItem == null) {
          return Guid.Empty;
        }

        return ListDropDown.SelectedItem.Value.ConvertToGuid();
      }

      set {
        // Find the item, and select it if it exists
        ListItem item = ListDropDown.Items.FindByValue(value.ToString());
        if (item != null) {
          // A DropDownList allows only one selected item, so the old selection must be cleared
          // first.
          ListDropDown.ClearSelection();
          item.Selected = true;
        }
      }
    }
    #endregion

    #region DataBind Methods
    /// <summary>
    /// Populates the control with data.
    /// </summary>
    public override void DataBind() {
      // Guid.Empty means no site collection is set; the existing items are then left untouched.
      if (SiteCollectionId != Guid.Empty) {
        // Read the selection before the items are cleared, because clearing drops it; it is
        // restored once the options are rebuilt.
        Guid currSelectedId = SelectedListId;
        ListDropDown.Items.Clear();

        using (SPSite site = new SPSite(SiteCollectionId)) {
          try {
            using (SPWeb web = site.RootWeb) {
              foreach (SPList list in web.Lists) {
                try {
                  // Each list gets its own try so a filter that throws on one list only skips that
                  // list and the rest still appear.
                  if (list != null && ListFilter(list)) {
                    ListDropDown.Items.Add(new ListItem(list.Title, list.ID.ToString()));
                  }
                } catch (OutOfMemoryException) {
                  // Out-of-memory is rethrown rather than logged, so the process does not carry on
                  // in that state.
                  throw;
                } catch (Exception ex) {
                  Logger.LogError(Guid.Empty, "ListPicker control: List filtering failed", ex);
                }
              }
            }
          } catch (OutOfMemoryException) {
            throw;
          } catch (Exception ex) {
            Logger.LogError(Guid.Empty, "ListPicker control: Web access failed", ex);
          }
        }

        // The setter ignores an ID that no longer has an item, so a list that was filtered out or
        // removed leaves the drop-down's default selection.
        if (Guid.Empty != currSelectedId) {
          SelectedListId = currSelectedId;
        }
      }
    }

    /// <summary>
    /// Updates the bound data.
    /// </summary>
    public void Update() {
      // Call after DataBind on postback so the posted value is applied to the items just added.
      if (IsPostBack) {
        // Force rebinding anytime there is a postback
        // (brand new controls don't bind while being handled)
        (ListDropDown as IPostBackDataHandler).LoadPostData(ListDropDown.UniqueID, Request.Form);
      }
    }
    #endregion
  }
}
