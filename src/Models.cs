/*
 * Plain data classes describe branches, media drives and products, and the product classes are
 * filled from XML elements. A ProductItem takes its name, UUID and order from an element's
 * attributes. LoadActions then adds AppAction objects for each Action element under PreInstall and
 * Install, and reads the destination and the file lists. Each AppAction turns its Function element
 * into an ActionFunction value and collects its parameters. Execute looks that value up in a
 * static table and passes the parameters to the handler it finds.
 */
using RecoverySD.Actions;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace RecoverySD
{
    public class Branch
    {
        public UpdateService.Mode Mode { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Image { get; set; }
        public string Color { get; set; }
    }

    public class MediaDrive
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Image { get; set; }
    }

    public class AppAction
    {
        public string Name { get; set; }
        public int Order { get; set; }
        public bool InstallFile { get; set; }
        public string FirstFile { get; set; }
        public ActionFunction Function { get; set; }
        public StringDictionary Parameters { get; set; }

        /// <summary>
        /// Several functions map to DummyFunction, so executing them has no effect.
        /// ActionFunction.DummyAction has no entry at all.
        /// </summary>
        private static Dictionary<ActionFunction, FuncExecute> functions = new Dictionary<ActionFunction, FuncExecute>()
        {
            { ActionFunction.ExternalAction, DummyFunction },
            { ActionFunction.PrepareSD, SDFunctions.PrepareSD },
            { ActionFunction.PrepareMMC, DummyFunction },
            { ActionFunction.UnzipFile, UnzipFunctions.UnzipFile },
            { ActionFunction.UnzipAll, UnzipFunctions.UnzipAll },
            { ActionFunction.CopyFile, DummyFunction },
            { ActionFunction.CopyAll, DummyFunction },
            { ActionFunction.CopyDir, DummyFunction }, 
            { ActionFunction.SplitFirmware, FirmwareFunctions.SplitFirmware }
        };

        public AppAction()
        {
            Parameters = new StringDictionary();
        }

        /// <summary>
        /// Int32.Parse throws FormatException if Order is not an integer. Every constructor creates
        /// Parameters, so Execute never receives a null dictionary.
        /// </summary>
        public AppAction(XElement xact)
        {
            Name = xact.Element("Name").Value;
            Order = Int32.Parse(xact.Attribute("Order").Value);

            XElement xfunc = xact.Element("Function");
            Parameters = new StringDictionary();
            // The Type attribute is compared after ToLower, so "Internal" and "INTERNAL" both
            // count. Any other Type makes an external action, and the Function text is stored
            // under the "ActionName" parameter. For example, Type="Internal" with text
            // "Unzip.File" lowercases to "unzip.file" and selects UnzipFile.
            if(xfunc.Attribute("Type").Value.ToLower() == "internal")
            switch(xfunc.Value.ToLower())
            {
                case "prepare.sd":
                    Function = ActionFunction.PrepareSD;
                    break;
                case "prepare.emmc":
                    Function = ActionFunction.PrepareMMC;
                    break;
                case "unzip.file":
                    Function = ActionFunction.UnzipFile;
                    break;
                case "unzip.all":
                    Function = ActionFunction.UnzipAll;
                    break;
                case "copy.file":
                    Function = ActionFunction.CopyFile;
                    break;
                case "copy.all":
                    Function = ActionFunction.CopyAll;
                    break;
                case "copy.dir":
                    Function = ActionFunction.CopyDir;
                    break;
                case "split.firmware":
                    Function = ActionFunction.SplitFirmware;
                    break;

                    
                // Unrecognised internal names fall back to DummyAction, which Execute skips
                // because the table has no key for it.
                default:
                    Function = ActionFunction.DummyAction;
                    break;
            }
            else
            {
                Function = ActionFunction.ExternalAction;
                Parameters.Add("ActionName", xfunc.Value);
            }
            

            // The Parameters element is optional. StringDictionary keys are case-insensitive, and
            // Add throws ArgumentException on a duplicate key. So on an external action, a
            // Parameter named "actionname" collides with the ActionName entry added above.
            XElement xparam = xact.Element("Parameters");

            if (xparam != null)
                foreach (XElement xel in xparam.Elements("Parameter"))
                {
                    Parameters.Add(xel.Attribute("Name").Value, xel.Value);
                }
        }

        /// <summary>
        /// If the Function value has no handler in the table, the call silently does nothing.
        /// </summary>
        public void Execute()
        {
            if (functions.Keys.Contains(this.Function))
                functions[this.Function](this.Parameters);
        }

        static void DummyFunction(StringDictionary param)
        {

        }

        private delegate void FuncExecute(StringDictionary param);


    }

    public class ProductItem
    {
        public string Name { get; set; }
        public Guid UUID { get; set; }
        public int Order { get; set; }
        public AppDestination Destination { get; set; }
        public List<AppAction> PreInstall { get; set; }
        public List<AppAction> Install { get; set; }
        public List<string> Exclude { get; set; }
        public List<string> Include { get; set; }

        /// <summary>
        /// Exclude and Include stay null here and are only set by LoadActions.
        /// </summary>
        public ProductItem()
        {
            PreInstall = new List<AppAction>();
            Install= new List<AppAction>();
        }

        public ProductItem(string name, string uuid, int order)
        {
            Name = name;
            UUID = Guid.Parse(uuid);
            Order = order;
            PreInstall = new List<AppAction>();
            Install = new List<AppAction>();
        }

        public ProductItem(XElement el)
        {
            Name = el.Attribute("Name").Value;
            UUID = Guid.Parse(el.Attribute("UUID").Value);
            Order = Int32.Parse(el.Attribute("Order").Value);
            PreInstall = new List<AppAction>();
            Install = new List<AppAction>();
        }

        /// <summary>
        /// A null element returns early and leaves Destination at its default enum value. Actions
        /// are appended, so calling this twice duplicates them.
        /// </summary>
        public void LoadActions(XElement xapp)
        {
            if (xapp == null)
                return;
            // Only "sdroot", in any letter case, selects SDroot. Every other value, including
            // misspellings, selects InstallDir.
            string dest = xapp.Attribute("Destination").Value.ToLower();
            if (dest == "sdroot")
                Destination = AppDestination.SDroot;
            else
                Destination = AppDestination.InstallDir;


            XElement preinst = xapp.Element("PreInstall");
            XElement inst = xapp.Element("Install");
            XElement exc = xapp.Element("Exclude");
            XElement inc = xapp.Element("Include");

            foreach (XElement el in preinst.Elements("Action"))
            {
                AppAction act = new AppAction(el);
                PreInstall.Add(act);
            }
            foreach (XElement el in inst.Elements("Action"))
            {
                AppAction act = new AppAction(el);
                Install.Add(act);
            }

            // Exclude takes precedence: when both elements exist, only the Exclude list is read
            // and Include stays null. When neither exists, both stay null.
            if (exc != null)
            {
                Exclude = new List<string>();
                foreach (XElement el in exc.Elements("File"))
                {
                    Exclude.Add(el.Value);
                }
            }
            else if (inc != null)
            {
                Include = new List<string>();
                foreach (XElement el in inc.Elements("File"))
                {
                    Include.Add(el.Value);
                }
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Items is not initialised, so it stays null until it is assigned.
    /// </summary>
    public class Product
    {
        public string Name { get; set; }

        public string Image { get; set; }

        public List<ProductItem> Items { get; set; }

        public override string ToString()
        {
            return Name;
        }
        
    }
}
