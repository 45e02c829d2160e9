/*
 * Reports whether the Crystal Reports engine and a Java runtime are installed, as a string. The
 * result is "true" when both checks pass; otherwise it is a message for the last check that
 * failed. The Crystal check tries to load one strongly named engine assembly. The Java check looks
 * for either of two registry keys under HKEY_LOCAL_MACHINE.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Reflection;
using ZENVIVIK.DataModels;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Microsoft.Win32;

namespace ZENVIVIK
{
    public class CheckCRRuntime : UserControl
    {
        private System.ComponentModel.IContainer components = null;

        #region Properties

        #endregion Properties

        #region Constructor

        // ********************************************************************
        //
        // Constructor
        //
        // ********************************************************************

        public CheckCRRuntime()
        {
            InitializeComponent();
        }

        #endregion Constructor

        /// <summary>
        /// check if the CR Content and JRE Content is installed
        /// if not return a message
        /// </summary>

        public string IsRuntimeInstalled(string Parameter1, string Parameter2)
        {
            // Returned as text; any value other than "true" is a message meant for the user.
            string Result = "true";

            try
            {
                // Check CR Runtime
                try
                {
                    // The full name pins version, culture and public key token, so only that exact
                    // build passes; another installed version also fails the load.
                    Assembly.Load("CrystalDecisions.CrystalReports.Engine, Version=12.0.2000.0, Culture=neutral,PublicKeyToken=692fbea5521e1304");
                }
                catch (Exception)
                {
                    Result = "The Crystal Runtime for BELMEVEL Reporting Services has not been installed. Please ensure BELMEVEL Reporting Services has been installed.";
                }
                
                // Check JRE Runtime
                try
                {
                    // Check for Java Web Start Deployment Ditionary in Registry
                    RegistryKey RegKey;
                    // OpenSubKey returns null rather than throwing when a key is absent, so the
                    // null checks below decide the result; registry errors such as denied access
                    // fall into the empty catch and leave the Crystal result as it was.
                    RegKey = Registry.LocalMachine.OpenSubKey(@"Software\JavaSoft\Java Web Start");
                    if (RegKey == null)
                    {
                        // Fallback key, so finding either key is enough to pass.
                        RegKey = Registry.LocalMachine.OpenSubKey(@"Software\JavaSoft\Prefs");
                    }
                    if (RegKey == null)
                    {
                        // Overwrites any Crystal message, so when both runtimes are missing only
                        // the Java one is reported.
                        Result = "The Java Runtime for BELMEVEL Reporting Services has not been installed. Please ensure BELMEVEL Reporting Services has been installed.";
                    }
                    else
                    {
                        RegKey.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                // Should not trigger
                Result = "The Crystal Runtime for BELMEVEL Reporting Services has not been installed. Please ensure BELMEVEL Reporting Services has been installed.";
            }
            return Result;
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent here never creates components, so it stays null and this branch
            // is skipped.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // CheckCRRuntime
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "CheckCRRuntime";
            this.Size = new System.Drawing.Size(305, 290);
            this.ResumeLayout(false);
        }
    }
}
