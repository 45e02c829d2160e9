namespace ZENVIVIK.Resources {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using CrystalDecisions.Shared;
    using CrystalDecisions.ReportSource;
    using CrystalDecisions.CrystalReports.Engine;

	/// <summary>
	/// Summary description for tem_srs.
	/// </summary>
	public class tem_srs : ReportClass
	{
		/// <summary>
		/// Strongly typed wrapper over the embedded report resource.
		/// </summary>
		public tem_srs() : base()
		{
		}

		// The ResourceName property specifies the source of the SRS. The returns a string with the read only name of the file that contains
		// the SRS.
		public override string ResourceName
		{
			get
			{
				// The setter ignores assignments, so the resource name is fixed to the embedded
				// file.
				return "tem_srs.rpt";
			}
            set
            {
                // Do nothing
            }
		}

		/// <summary>
		/// The NewGenerator property indicates whether or not the SRS generation for the report has been upgraded or not.
		/// </summary>
        public override bool NewGenerator
        {
            get
            {
                return true;
            }
            set
            {
                // Do nothing
            }
        }

		// The FullResourceName property returns the full read-only name of the SRS including any namespace.
		public override string FullResourceName
        {
			get
			{
				// Must match the manifest resource name of the embedded report, including the
				// namespace, or the report cannot be loaded.
				return "ZENVIVIK.Resources.tem_srs.rpt";
			}
            set
            {
                // Do nothing
            }
        }

		#region Sections

		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public Section TSection4
		{
            get
			{
				// Each section property depends on the section order in the report file;
				// reordering sections in the designer shifts which section each property returns.
				return base.ReportDefinition.Sections[0];
			}
		}
		
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public Section ReportHeaderSection2
		{
            get
			{
				return base.ReportDefinition.Sections[1];
			}
		}

		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public Section ReportHeaderSection1
		{
            get
			{
				return base.ReportDefinition.Sections[2];
			}
		}

		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public Section TSection1
		{
            get
			{
				return base.ReportDefinition.Sections[3];
			}
		}

		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public Section TSection2
		{
            get
			{
				return base.ReportDefinition.Sections[4];
			}
		}

		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public Section DetailSection1
		{
            get
			{
				return base.ReportDefinition.Sections[5];
			}
		}

		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public Section ReportFooterSection1
		{
            get
			{
				return base.ReportDefinition.Sections[6];
			}
		}

		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public Section TSection3
		{
            get
			{
				return base.ReportDefinition.Sections[7];
			}
		}
            
		#endregion
		    
    }

    /// <summary>
    /// The cached version of the report.
    /// </summary>
    [ToolboxBitmap(typeof(CrystalDecisions.Shared.ExportOptions), "report.bmp")]
    public class Cachedtem_srs : System.ComponentModel.Component, CrystalDecisions.ReportSource.ICachedReport
    {

        /// <summary>
        /// Returns a value indicating whether or not this report is a cached report.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public virtual bool IsCacheable
        {
            // Caching is always enabled; assignments are ignored.
            get
            {
                return true;
            }
            set
            {
                //Do nothing
            }
        }

        /// <summary>
        /// Indicates if the report shares database login information with the top-level report.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public virtual bool ShareDBLogonInfo
        {
            get
            {
                // Subreports do not share database logon information with the top report; this
                // cannot be changed through the setter.
                return false;
            }
            set
            {
                //Do nothing
            }
        }

        /// <summary>
        /// Returns the time that this report was cached.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public virtual TimeSpan CacheTimeOut
        {
            get
            {
                return CachedReportConstants.DEFAULT_TIMEOUT;
            }
            set
            {
                //Do nothing
            }
        }
            
        /// <summary>
        /// This method is used by the RAS infrastructure to create an in-process instance of the shared SRS document.
        /// </summary>
        /// <returns> ReportClass that can be loaded by the RAS infrastructure. </returns>
        public virtual ReportDocument CreateReport()
        {
            // A new report instance is created on each call and takes this component's site so it
            // is hosted the same way.
            tem_srs rpt = new tem_srs();
            rpt.Site = this.Site;
            return rpt;
        }

        /// <summary>
        /// This method is invoked when DisplayCachedBitmap or DisplayCachedBitmapEx are called. This allows users to customize caching mechanism based on the information in the RequestContext.
        /// </summary>
        /// <param name="request"> The RequestContext. </param>
        /// <returns>A custom cachekey based on information in the RequestContext.</returns>
        public virtual string GetCustomizedCacheKey(RequestContext request)
        {
            // Returning null means no custom key, so the default caching key is used.
            return null;
        }
    }
}
