using Asi;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Asi.Business.ContentManagement;
using Asi.Atom;


namespace Drarator.FlexibleFormz
{
    /// <summary>
    /// This class defines the design time (config) / common properties for this iPart.
    /// </summary>
    [DataContract(Name = "Drarator.FlexibleFormz")]
    public class FlexibleFormzCommon : iPartCommonBase
    {
        /// <summary>
        /// Set only by the parameterless constructor; an instance built from a content key keeps
        /// false, so IsNew reports it as already stored.
        /// </summary>
        private readonly bool mIsNew;

        /// <summary>
        /// Default constructor
        /// </summary>
        public FlexibleFormzCommon()
        {
            // These defaults exist only here. The contentKey constructor sets none of them, so
            // there the strings and list start null and ActionSwitch is 0 rather than 1.
            mIsNew = true;
            ClassToCall = string.Empty;
            FunctionToCall = string.Empty;
            PathToAssembly = string.Empty;
            ListControlCollection = new List<CoDefinition.ControlCollection>();
            ActionSwitch = 1;
            StoredProcedure = string.Empty;
            Signature = string.Empty;
            Css = string.Empty;
            DisableViewstate = false;
            WholePageRefresh = false;
            HideErrorMessage = false;
            EnableRecaptcha = false;
            RecaptchaErrorText = "<div class='alert alert-danger'>ReCaptcha was not valid<br>Please try again.</div>";

            this.DisableCache = false;
        }

        /// <summary>
        /// This constructor is used when <see cref="iPartCommonBase.ContentManager"/> constructs 
        /// the type and pass in the value (<see cref="iPartCommonBase.ContentKey"/>) 
        /// from the store.
        /// </summary>
        /// <param name="contentKey"></param>
        public FlexibleFormzCommon(Guid contentKey)
            : base(contentKey)
        {
        }

        /// <summary>
        /// Singleton value across all instances of the <see cref="FlexibleFormzCommon"/> type.
        /// </summary>
        public override Guid ContentTypeKey
        {
            // A fixed value identifying this content type. A new Guid is parsed on each call, but
            // Guid equality compares values, so every call yields an equal key.
            get { return new Guid("023e9a51-b399-4d25-861c-4ce4036e286d"); }
        }

        /// <summary>
        /// True if never saved to the database.
        /// </summary>
        public override bool IsNew
        {
            get { return mIsNew; }
        }

        /// <summary>
        /// Indicate to disable page cache for whole page
        /// </summary>
        [DataMember(Name = "DisableCache")]
        public bool DisableCache { get; set; }

        /// <summary>
        /// AJAX refresh of entire page
        /// </summary>
        [DataMember(Name = "WholePageRefresh")]
        public bool WholePageRefresh { get; set; }

        /// <summary>
        /// When set, errors are shown with their full text and stack trace (the editor caption is "Show detailed error log").
        /// </summary>
        [DataMember(Name = "HideErrorMessage")]
        public bool HideErrorMessage { get; set; }

        /// <summary>
        /// Disable viewstate
        /// </summary>
        [DataMember(Name = "DisableViewstate")]
        public bool DisableViewstate { get; set; }

        /// <summary>
        /// Commit Sequence used by "Execute with Submit Button"
        /// </summary>
        [DataMember(Name = "CommitSequence")]
        public int CommitSequence { get; set; }

        /// <summary>
        /// CSS
        /// </summary>
        [DataMember(Name = "Css")]
        public string Css { get; set; }

        /// <summary>
        /// Singature for FormToolz iPart
        /// </summary>
        [DataMember(Name = "Signature")]
        public string Signature { get; set; }

        /// <summary>
        /// List of FormToolz control collections
        /// </summary>
        [DataMember(Name = "ListControlCollection")]
        public List<CoDefinition.ControlCollection> ListControlCollection { get; set; }

        /// <summary>
        /// Name of Stored Procedure to call
        /// </summary>
        [DataMember(Name = "StoredProcedure")]
        public string StoredProcedure { get; set; }

        /// <summary>
        /// Behaviour toggle switch
        /// </summary>
        [DataMember(Name = "ActionSwitch")]
        public int ActionSwitch { get; set; }

        /// <summary>
        /// Class to call
        /// </summary>
        [DataMember(Name = "ClassToCall")]
        public string ClassToCall { get; set; }

        /// <summary>
        /// Function to call
        /// </summary>
        [DataMember(Name = "FunctionToCall")]
        public string FunctionToCall { get; set; }

        /// <summary>
        /// Path to Assembly
        /// </summary>
        [DataMember(Name = "PathToAssembly")]
        public string PathToAssembly { get; set; }

        /// <summary>
        /// Enable ReCaptcha
        /// </summary>
        [DataMember(Name = "EnableRecaptcha")]
        public bool EnableRecaptcha { get; set; }

        /// <summary>
        /// ReCaptcha error text
        /// </summary>
        [DataMember(Name = "RecaptchaErrorText")]
        public string RecaptchaErrorText { get; set; }

        /// <summary>
        /// Gets a value-type collection of the current <see cref="ContentParameter.CurrentValue"/> 
        /// for all "parameters" of this type.  The parameter-utilization 
        /// scheme is part of the content-definition data under 
        /// configuration management.
        /// </summary>
        /// <returns>A value-type collection of the parameter values.</returns>
        public override ContentParameterCollection GetCurrentParameterValues()
        {
            // Base parameters come first. Each key added below equals the property's DataMember
            // name and the matching case in ConfigureAtomProperty; rename all three together.
            ContentParameterCollection parms = base.GetCurrentParameterValues();

            // Add parameters

            parms.Add("ClassToCall", this.ClassToCall ?? string.Empty);
            // Null strings become empty strings here; the properties themselves are left
            // unchanged.
            parms.Add("FunctionToCall", this.FunctionToCall ?? string.Empty);
            parms.Add("StoredProcedure", this.StoredProcedure ?? string.Empty);
            parms.Add("PathToAssembly", this.PathToAssembly ?? string.Empty);
            // A null list is replaced by a new empty list for the parameters only; the property
            // itself stays null.
            parms.Add("ListControlCollection", this.ListControlCollection ?? new List<CoDefinition.ControlCollection>());
            parms.Add("ActionSwitch", this.ActionSwitch);
            parms.Add("Css", this.Css ?? string.Empty);
            parms.Add("Signature", this.Signature ?? string.Empty);
            parms.Add("WholePageRefresh", this.WholePageRefresh);
            parms.Add("DisableViewstate", this.DisableViewstate);
            parms.Add("HideErrorMessage", this.HideErrorMessage);
            parms.Add("EnableRecaptcha", this.EnableRecaptcha);
            parms.Add("RecaptchaErrorText", this.RecaptchaErrorText ?? string.Empty);
            parms.Add("CommitSequence", this.CommitSequence);
            parms.Add("DisableCache", this.DisableCache);

            return parms;
        }

        /// <summary>
        /// Configures the properties of <see cref="AtomProperty"/> instances.
        /// </summary>
        /// <param name="ap"></param>
        /// <remarks>
        /// This method is called once (and only once), for each instance each <see cref="AtomProperty"/>,
        /// when this <see cref="ObjectBase"/> is rendered as an <see cref="Atom"/>.  
        /// Typically, anything serving as the target of a data-binding expression 
        /// (indeed, anything related in any way to a control) needs visual (but not 
        /// control) metadata.
        /// Once indentified, <see cref="AtomProperty"/> instances can recognized in 
        /// the calls to this method; this provides an opportunity to configure their 
        /// display properties (as well as <see cref="Atom.HIControlType"/> and other values.
        /// This method is always called "in sequence" as part of the Atom rendering process.
        /// Content Management assumes a read-only context in this method; such that 
        /// invocation of any write-method on any source objects reference by the Atom has 
        /// undefined behavior.
        /// </remarks>
        public override void ConfigureAtomProperty(AtomProperty ap)
        {
            // The base class configures the property first; names not matched below keep that
            // configuration.
            base.ConfigureAtomProperty(ap);

            // Cases are compared exactly and case-sensitively, so each must equal the property
            // name.
            switch (ap.Name)
            {
                case "ClassToCall":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.ClassToCallId", "Provide name of namespace.class");
                    break;
                case "FunctionToCall":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.FunctionToCallId", "Provide name of function to execute");
                    break;
                case "PathToAssembly":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.PathToAssemblyId", "Path to Assembly");
                    break;
                case "StoredProcedure":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.StoredProcedureId", "Name of Stored Procedure");
                    break;
                case "Css":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.Css", "Add CSS to your form");
                    // Css and Signature are edited in the rich-text editor rather than a plain
                    // text box.
                    ap.HIControlType = AtomHIControlType.CkEditor;
                    break;
                case "Signature":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.Signature", "Your Signature");
                    ap.HIControlType = AtomHIControlType.CkEditor;
                    break;
                case "DisableViewstate":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.DisableViewstate", "Reset controls after page refresh (postback)");
                    ap.HelpText = ResourceManager.GetPhrase("Drarator.FlexibleFormz.DisableViewstateHt", "Use if you do not want values input by the user to remain on the page afer a page refresh</br>i.e. if user hits a submit button.");
                    break;
                case "WholePageRefresh":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.WholePageRefresh", "AJAX refresh of entire page");
                    ap.HelpText = ResourceManager.GetPhrase("Drarator.FlexibleFormz.WholePageRefreshHt", "Useful if e.g. in an Query menu iPart is on the page to show data a user has just submitted");
                    break;
                case "HideErrorMessage":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.HideErrorMessage", "Show detailed error log");
                    ap.HelpText = ResourceManager.GetPhrase("Drarator.FlexibleFormz.HideErrorMessageHt", "Tick for development use.");
                    break;
                case "EnableRecaptcha":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.EnableRecaptcha", "Enable ReCaptcha v2");
                    ap.HelpText = ResourceManager.GetPhrase("Drarator.FlexibleFormz.EnableRecaptchaHt", "If you are using multiple FormToolz iParts on one page ensure that this conifguration option is only enabled once.");
                    break;
                case "RecaptchaErrorText":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.RecaptchaErrorText", "Error message in case ReCaptcha invalid");
                    ap.HIControlType = AtomHIControlType.MultiLineText;
                    break;
                case "CommitSequence":
                    // CommitSequence is set by neither constructor, so it starts at 0.
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.CommitSequence", "Commit Sequence");
                    ap.HelpText = ResourceManager.GetPhrase("Drarator.FlexibleFormz.CommitSequenceHt", "Only important in combination with 'Execute with Submit Button' control");
                    break;
                case "DisableCache":
                    ap.Caption = ResourceManager.GetPhrase("Drarator.FlexibleFormz.DisableCache", "Disable caching for whole page");
                    break;
            }
        }
    }
}
