/*
 * One row of the link report: the page where a link was found, the link itself, its replacement
 * and notes. The values live in plain properties and reach the list item only through Update. The
 * parameterless constructor creates a "dummy" record with no list item; the members that touch the
 * item check Dummy, so a dummy reads Id 0 and Title null and its writes do nothing.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using TelroVo.SPChainGang.Core.Constants;
using TelroVo.SPChainGang.Core.ExtensionMethods;

namespace TelroVo.SPChainGang.Core.Data.Entity
{
    public class ReportRecord : BaseEntity
    {
        private string additionalInfo;

        /// <summary>
        /// Item is null here, so every member that reaches Item must test Dummy first.
        /// </summary>
        public ReportRecord() : base(null)
        {
            Dummy = true;
        }

        public ReportRecord(SPListItem item) : base(item)
        {
        }

        public bool Dummy { get; protected set; }

        /// <summary>
        /// This uses `new`, not `override`: a dummy referenced as BaseEntity calls the base Id and
        /// reaches the null item.
        /// </summary>
        public new int Id{
            get { return Dummy ? 0 : base.Id; }
        }

        public string OriginPage { get; set; }

        public string DetectedLink { get; set; }

        public string ReplacedWith { get; set; }

        public string AdditionalInfo { 
            get { return additionalInfo; } 
            // Setting appends rather than replaces. Setting "a" then "b" gives "a; b"; the first
            // value gets no separator.
            set 
            {
                if (!string.IsNullOrEmpty(additionalInfo))
                {
                    additionalInfo += "; ";
                }
                additionalInfo += value;
            }
        }

        public void LoadFrom(ReportRecord source)
        {
            OriginPage = source.OriginPage;
            DetectedLink = source.DetectedLink;
            ReplacedWith = source.ReplacedWith;
            // Because the setter appends, the source's notes are added after any notes this record
            // already holds instead of replacing them.
            AdditionalInfo = source.AdditionalInfo;
        }

        public virtual void Update()
        {
            if (Dummy) return;

            // The origin URL is encoded with SPEncode.UrlEncodeAsUrl before storing; the detected
            // link is stored as given.
            string encodeOrigin = SPEncode.UrlEncodeAsUrl(OriginPage);
            Item.SetProperty(Fields.ReportListFields.Origin.InternalName, encodeOrigin);
            Item.SetProperty(Fields.ReportListFields.Detected.InternalName, DetectedLink);
            // A null or empty replacement or note is skipped, so the column keeps whatever value
            // it had.
            if (!ReplacedWith.IsNullOrEmpty()) Item.SetProperty(Fields.ReportListFields.Replacement.InternalName, ReplacedWith);
            if (!AdditionalInfo.IsNullOrEmpty()) Item.SetProperty(Fields.ReportListFields.AdditionalInfo.InternalName, AdditionalInfo);

            // Unlike SystemUpdate, Item.Update records the editor and modification time.
            Item.Update();
        }

        public override string Title
        {
            get
            {
                return Dummy ? null : base.Title;
            }
            set
            {
                if (!Dummy)
                {
                    base.Title = value;   
                }
            }
        }

        protected new SPFieldLookupValue GetLookupValue(string lookupValue, string fieldInternalName)
        {
            return Dummy ? null : base.GetLookupValue(lookupValue, fieldInternalName);
        }

        public new void SystemUpdate()
        {
            if (!Dummy)
                base.SystemUpdate();
        }
    }
}
