/*
 * Walks the lists of one web and each of their items, builds a page URL for the item, and runs its
 * HTML, note, text, URL and summary-links field values through the base scanner's link processing.
 * For publishing pages libraries the page file's URL is used, and .aspx pages also have their web
 * parts scanned. In UpdateLinks mode changed values are written back with SystemUpdate, while the
 * other modes only process them. Failures are logged per list, item, field or summary link and
 * scanning goes on, except that out-of-memory at list and item level is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using TelroVo.SPChainGang.Core.Configuration;
using Microsoft.SharePoint.Publishing.Fields;
using TelroVo.SPChainGang.Core.Constants;
using TelroVo.SPChainGang.Core.Data.Entity;
using TelroVo.SPChainGang.Core.ExtensionMethods;
using TelroVo.SPChainGang.Core.Util;

namespace TelroVo.SPChainGang.Core.ObjectScanners
{
    /// <summary>
    /// Scanner implementation for SharePoint lists
    /// </summary>
    class SiteListsScanner : ScannerBase
    {
       
        /// <summary>
        /// Every argument goes to ScannerBase; OperationMode, JobId and the Process, NeedUpdate,
        /// IsPublishingPages and ScanWebParts members used below are inherited from it.
        /// </summary>
        public SiteListsScanner(SPSite targetSiteCollection, Guid configurationListId, JobMode mode, Guid jobId, string reportFolder, List<ConfigurationMapping> mappings) 
            : base(targetSiteCollection, configurationListId, mode, jobId, reportFolder, mappings)
        {}

        /// <summary>
        /// Scans the specified web site object's
        /// </summary>
        /// <param name="web">The web.</param>
        public override void Scan(SPWeb web)
        {
            // Base for publishing page URLs, so that a server-relative file URL resolves against
            // the site collection host.
            var siteUri = new Uri(web.Site.Url);

            // Each list has its own try, so one failing list is logged and the others are still
            // scanned; out-of-memory is rethrown and ends the scan.
            foreach (SPList list in web.Lists)
            {
                try
                {
                    if (list == null) continue;
                    // The user information list is skipped.
                    if (list.BaseTemplate == SPListTemplateType.UserInformation)
                        continue;
                    if (list.Title != null && list.Title.Equals("Long Running Operation Status"))
                        continue;
                        // Don't scan "Long Running Operation Status" (because of iteration over svery elements of this list

                    var listItems = list.Items;
                    // Checked once per list; it decides whether items are treated as page files.
                    var isPublishingPages = IsPublishingPages(list);
                    foreach (SPListItem item in listItems)
                    {
                        if (item == null)
                            continue;
                        try
                        {
                            // An attached file counts only in publishing pages lists; items in
                            // other lists always get a form-based URL.
                            var fileIsPresent = isPublishingPages && item.File != null;
                           
                            Uri pageUri;
                            if (fileIsPresent)
                            {
                                pageUri = new Uri(siteUri, item.File.ServerRelativeUrl);
                            }
                            else
                            {
                                SPForm displayForm = list.Forms[PAGETYPE.PAGE_DISPLAYFORM];
                                if (displayForm == null)
                                {
                                    // With no display form, the item URL is resolved against the
                                    // item's own web, since it is relative to that web.
                                    pageUri = new Uri(string.Format("{0}/{1}", web.Url, item.Url));
                                }
                                else
                                {
                                    pageUri = new Uri(string.Format("{0}/{1}?ID={2}", web.Url, displayForm.Url, item.ID));
                                }

                            }
                            // Field values are processed for every item, with the page URI passed
                            // along as the place where each link was found.
                            ScanListFields(item, pageUri);

                            // Web parts are scanned only for .aspx pages in publishing pages
                            // lists, and the list's versioning setting is passed in.
                            if (fileIsPresent && IsAspxFile(item.File.Name))
                            {
                                ScanWebParts(item.File, pageUri, list.EnableVersioning);
                            }
                        }
                        catch (OutOfMemoryException) { throw; }
                        catch (Exception e)
                        {
                            // Any other item failure is logged with the item title and list view
                            // URL, and the loop moves on to the next item.
                            Logger.LogError(JobId, string.Format("Unable to scan item {0} in list {1}", item.Title, list.DefaultViewUrl), e);
                        }
                    }                   
                }
                catch (OutOfMemoryException) { throw; }
                catch (Exception e)
                {
                    Logger.LogError(JobId, string.Format("Unable to scan list {0}", list.DefaultViewUrl), e);
                }
            }
        }

        /// <summary>
        /// Scans the list fields.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="pageUri">The page server relative URL.</param>
        private void ScanListFields( SPListItem item, Uri pageUri)
        {
            // Only UpdateLinks saves changes; the other modes still run every Process call on the
            // field values.
            var update = OperationMode == JobMode.UpdateLinks;
            // Keeps fields that have a title and a non-empty value; values are read by field
            // Title, the display name, here and in every case of the switch below.
            var fieldsWithValues = from field in item.Fields.Cast<SPField>()
                                   where field != null && !string.IsNullOrEmpty(field.Title)
                                   select new {field, value = item[field.Title]} into t
                                   where t.value != null && ! t.value.ToString().IsNullOrEmpty()
                                   select t.field;
            foreach (var field in fieldsWithValues)
            {
                try
                {
                    string changedValue;
                    // The field type string picks the processing; types not listed fall to default
                    // and are left alone.
                    switch (field.TypeAsString)
                    {
                        case "HTML":
                            changedValue = ProcessHtml(item[field.Title].ToString(), pageUri, "HTML Field");
                            // The new value is stored only in update mode and when NeedUpdate
                            // judges it different from the current one; SystemUpdate(false) saves
                            // without a new version and without touching the modified fields, and
                            // each changed field triggers its own save.
                            if (update && NeedUpdate(changedValue, item[field.Title].ToString()))
                            {
                                item[field.Title] = changedValue;
                                item.SystemUpdate(false);
                            }
                            break;

                        case "Note":
                            // Rich text notes hold HTML and go through ProcessHtml; plain notes go
                            // through ProcessText.
                            var noteField = (SPFieldMultiLineText)field;
                            if (noteField.RichText)
                            {
                                changedValue = ProcessHtml(item[field.Title].ToString(), pageUri, "Note Field (RichText)");
                                if (update && NeedUpdate(changedValue, item[field.Title].ToString()))
                                {
                                    item[field.Title] = changedValue;
                                    item.SystemUpdate(false);
                                }
                                break;
                            }
                            changedValue = ProcessText(item[field.Title].ToString(), pageUri, "Note Field");
                            if (update && NeedUpdate(changedValue, item[field.Title].ToString()))
                            {
                                item[field.Title] = changedValue;
                                item.SystemUpdate(false);
                            }
                            break;

                        case "Text":
                            changedValue = ProcessText(item[field.Title].ToString(), pageUri, "Text Field");
                            if (update && NeedUpdate(changedValue, item[field.Title].ToString()))
                            {
                                item[field.Title] = changedValue;
                                item.SystemUpdate(false);
                            }
                            break;

                        // Only the Url part of the value is processed; the description is kept as
                        // it was when the value is written back.
                        case "URL":
                            var fieldValue = new SPFieldUrlValue(item[field.Title].ToString());
                            var changedUrlValue = ProcessLink(fieldValue.Url, pageUri, "URL Field");
                            if (update && NeedUpdate(changedUrlValue, fieldValue.Url))
                            {
                                fieldValue.Url = changedUrlValue;
                                item[field.Title] = fieldValue;
                                item.SystemUpdate(false);
                            }
                            break;

                        // Each summary link is processed on its own, so a failing link is logged
                        // and the remaining links continue.
                        case "SummaryLinks":
                            var fieldSummaryLinks = new SummaryLinkFieldValue(item[field.Title].ToString());
                            foreach (var link in fieldSummaryLinks.SummaryLinks)
                            {
                                try
                                {
                                    string changedLinkValue = ProcessLink(link.LinkUrl, pageUri,"SummaryLinks Field");

                                    // The link is left untouched when not updating or when
                                    // NeedUpdate finds no change.
                                    if (!update || !NeedUpdate(changedLinkValue, link.LinkUrl))
                                        continue;

                                    // Finds the link's position in the collection and sets the new
                                    // URL at that position.
                                    var index = fieldSummaryLinks.SummaryLinks.IndexOf(link);
                                    fieldSummaryLinks.SummaryLinks[index].LinkUrl = changedLinkValue;
                                }
                                catch (Exception e)
                                {
                                    Logger.LogError(JobId, "Link process failed", e);
                                }
                            }
                            // In the check modes, continue moves on to the next field, so nothing
                            // is written.
                            if (!update)
                                continue;

                            // In update mode the whole collection is written back and saved,
                            // whether or not any link changed.
                            item[field.Title] = fieldSummaryLinks;
                            item.SystemUpdate(false);
                            break;

                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Placeholders 0 to 3 take title, item ID, list view URL and field type in
                    // that order; after logging, the next field is still processed.
                    Logger.LogError(JobId, string.Format("Unable to process field {0} (type: {3}) in item {1} of the list {2}",
                        field.Title, item.ID, item.ParentList.DefaultViewUrl, field.TypeAsString), e);
                }
            }
        }
    }
}
