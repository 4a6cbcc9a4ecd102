/*
 * Exposes an IConfigToCode program generator to the UI. Each property forwards to Instance, or
 * returns a fallback when Instance is null. The fallbacks make a missing generator look
 * unbuildable: no free build, an Int32.MaxValue credit cost, NoCompile true and no .smw saved.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using Zenvatix.Libs.SimplUtility;

namespace Zenvatix.Apps.ConfigToCode.ViewModels
{
    class TransformerViewModel : BindableBase
    {
        /// <summary>
        /// Setting Instance raises no PropertyChanged, so bound controls do not refresh on their
        /// own.
        /// </summary>
        public IConfigToCode Instance { get; set; }

        public string TransformerName
        {
            get
            {
                return (Instance == null) ? "-- Select a program generator --" : Instance.FriendlyName;
            }
        }
        public string Publisher
        {
            get
            {
                return (Instance == null) ? "n/a" : Instance.Publisher;
            }
        }
        public string Version
        {
            get
            {
                return (Instance == null) ? "n/a" : Instance.Version;
            }
        }
        public string Description
        {
            get
            {
                return (Instance == null) ? "n/a" : Instance.Description;
            }
        }
        public string OutputFileName
        {
            get
            {
                return (Instance == null) ? "badfile.smw" : Instance.OutputFileName;
            }
        }
        public bool FreeToBuild
        {
            get
            {
                // True only when a successful build costs zero credits.
                return (Instance == null) ? false : Instance.CreditsConsumedOnSuccess == 0;
            }
        }
        public bool CanDemo
        {
            get
            {
                return (Instance == null) ? false : Instance.CanDemo;
            }
        }
        public int BuildCredits
        {
            get
            {
                // With no generator, the cost is the largest possible int rather than zero.
                return (Instance == null) ? Int32.MaxValue : Instance.CreditsConsumedOnSuccess;
            }
        }
        public string Notice
        {
            get
            {
                return (Instance == null) ? "This is not a valid program generator" : Instance.Notice;
            }
        }
        public string Epilogue
        {
            get
            {
                if (Instance == null)
                {
                    return "No transformer!";
                }
                else if( String.IsNullOrEmpty(Instance.Epilogue) )
                {
                    return "The Config-TO-Code process is now complete. Please refer to the program generator documentation for any additional instructions.";
                }
                else
                {
                    return Instance.Epilogue;
                }
            }
        }
        public bool SaveSmw
        {
            get { return (Instance == null) ? false : Instance.SaveSmw; }
        }
        public bool NoCompile
        {
            // With no generator, compiling is skipped.
            get { return (Instance == null) ? true : Instance.NoCompile; }
        }
        public IDictionary<string, string> Attributes
        {
            get
            {
                if (Instance == null)
                {
                    // A new empty dictionary is returned on each read, so entries added to it are
                    // not kept.
                    return new Dictionary<string, string>();
                }
                else
                {
                    return Instance.Attributes;
                }
            }
        }
    }
}
