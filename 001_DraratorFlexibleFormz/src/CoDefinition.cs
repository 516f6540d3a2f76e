/*
 * Defines string keys that name control types, actions and setting names, plus ControlCollection,
 * the record for one form control. ControlCollection's constructors compare their type argument
 * with the Column and AfdAddressControl values. ControlCollection can be built from a label and
 * type or from an id, or parsed from the text its ToString produces. ToString joins 28 fields in a
 * fixed positional order and URL-encodes the result. The string constructor URL-decodes that text
 * and reads the fields back by position. AvailableSettings holds one key per ControlCollection
 * property.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Drarator.FlexibleFormz
{
    /// <summary>
    /// Nested types use these constants by simple name, which is how ControlCollection reaches
    /// Column and AfdAddressControl without qualifying them.
    /// </summary>
    public class CoDefinition
    {
        #region User Account Definitions

        public const string DeleteUserAccountsByUsernameInBulk = "DeleteUserAccountsByUsernameInBulk";
        public const string DeleteUserAccountByUsername = "DeleteUserAccountByUsername";

        #endregion User Account Definitions

        #region Security Group/Role Definitions

        public const string AddPartyToRole = "AddPartytToRole";
        public const string AddPartiesToRoles = "AddPartiesToRoles";
        public const string RemovePartiesFromRoles = "RemovePartiesFromRoles";
        public const string AddPartyToGroup = "AddPartyToGroup";

        #endregion Security Group/Role Definitions

        #region AFD Definitions

        /// <summary>
        /// AfdAddressControl is the only type given a ValueFromIqa default, and only by the
        /// label-based constructor that generates its own id. The other AFD keys get no special
        /// handling in this class.
        /// </summary>
        public const string AfdAddressControl = "AfdAddressControl";
        public const string AfdSettings = "AfdSettings";
        public const string AfdResultsBox = "AfdResultsBox";
        public const string AfdFindYourAddress = "AfdFindYourAddress";

        #endregion AFD Definitions

        #region biBo Control Definitions

        /// <summary>
        /// Every member in this region is a compile-time const. Code in another assembly that
        /// references one has the value copied in when it is built, so changing a value here takes
        /// effect there only after that assembly is rebuilt.
        /// </summary>
        public const string HorizontalLine = "HorizontalLine";
        public const string Button = "Button";
        public const string TextBox = "TextBox";
        public const string MultilineTextBox = "MultilineTextBox";
        public const string DropDown = "DropDown";
        public const string CheckBox = "CheckBox";
        public const string CheckBoxReadOnly = "CheckBoxReadOnly";
        public const string RadioButtonList = "RadioButtonList";
        public const string Url = "Url";
        public const string BaseUrl = "BaseUrl";
        public const string UrlPath = "UrlPath";
        public const string UrlParameter = "UrlParameter";
        public const string UploadControl = "UploadControl";
        public const string UploadControlCertificates = "UploadControlCertificates";
        public const string Label = "Label";
        public const string ExecuteWithSubmitButton = "ExecuteWithSubmitButton";
        public const string AutoExecuteOnLoad = "AutoExecuteOnLoad";
        public const string AutoExecuteAfterPostback = "AutoExecuteAfterPostback";
        public const string AutoExecuteOnEachLoad = "AutoExecuteOnEachLoad";
        public const string DownloadFile = "DownloadFile";
        public const string DownloadFileFromFileSystem = "DownloadFileFromFileSystem";
        public const string LoggedInUser = "LoggedInUser";
        public const string WysiwigEditor = "WysiwigEditor";
        public const string ReturnMessage = "ReturnMessage";
        public const string SendEmail = "SendEmail";
        public const string ViewState = "ViewState";
        public const string Redirect = "Redirect";
        public const string CheckBoxList = "CheckBoxList";
        public const string GetIpAddress = "GetIpAddress";
        public const string AutoDownloadFile = "AutoDownloadFile";
        /// <summary>
        /// The field is named ChangePassword but its value is "ResetPassword", so any text that
        /// must equal this key has to use the value.
        /// </summary>
        public const string ChangePassword = "ResetPassword";
        public const string GeneratePassword = "GeneratePassword";
        public const string NumberBox = "NumberBox";
        public const string BrowserName = "BrowserName";
        public const string BrowserType = "BrowserType";
        public const string BrowserVersion = "BrowserVersion";
        public const string BrowserPlatform = "BrowserPlatform";
        public const string BrowserUserAgent = "BrowserUserAgent";
        public const string BrowserHeight = "BrowserHeight";
        public const string BrowserWidth = "BrowserWidth";
        public const string SelectList = "SelectList";
        public const string Date = "Date";
        /// <summary>
        /// Inside CoDefinition and its nested types, the simple name DateTime means this string, so
        /// date code there must write System.DateTime.
        /// </summary>
        public const string DateTime = "DateTime";
        public const string CreateAccount = "CreateAccount";
        public const string CreateAccountsInBulk = "CreateAccountsInBulk";
        public const string TextBoxPassword = "TextBoxPassword";
        public const string SearchBox = "SearchBox";
        public const string ComboBox = "ComboBox";
        public const string AutoCompleteBox = "AutoCompleteBox";
        public const string IqaQuery = "IqaQuery";
        public const string IqaQueryResults = "IqaQueryResults";
        public const string OnBehalfOfUserId = "OnBehalfOfUserId";
        public const string PdsBankAccountValidation = "PdsBankAccountValidation";
        public const string PdsSetupDirectDebit = "PdsSetupDirectDebit";
        public const string PdsSettings = "PdsSettings";
        public const string Parameter = "Parameter";
        /// <summary>
        /// A ControlCollection built with this type by a label-based constructor ignores the given
        /// label and gets Label "col1", Length 12 and UrlParameter "md" instead of 0 and an empty
        /// string.
        /// </summary>
        public const string Column = "Column";
        public const string Image = "Image";
        public const string ReCaptchaV2 = "ReCaptchaV2";
        public const string WordCount = "WordCount";
        public const string SaveFileFromBlob = "SaveFileFromBlob";
        public const string JsInsert = "JsInsert";
        /// <summary>
        /// Within CoDefinition this constant hides the CartListing class of the same namespace, so
        /// code here must qualify the class as Drarator.FlexibleFormz.CartListing.
        /// </summary>
        public const string CartListing = "CartListing";
        public const string CartOrderTotal = "CartOrderTotal";
        public const string CartTotal = "CartTotal";
        public const string CartCount = "CartCount";
        public const string CartCurrency = "CartCurrency";
        public const string CartImisId = "CartImisId";
        public const string CartId = "CartId";
        public const string CartValidation = "CartValidation";
        public const string CartDeliveryAddressId = "CartDeliveryAddressId";
        public const string HiddenField = "HiddenField";
        public const string RestfulApiWrapper = "RestfulApiWrapper";
        public const string SAML = "SAML";
        public const string AdobeConnectAddUsers = "AdobeConnectAddUsers";
        public const string AdobeConnectAddUsersToSeminar = "AdobeConnectAddUsersToSeminar";
        public const string EncryptionTextBox = "EncryptionTextBox";
        public const string DisplayIqaQueryField = "DisplayIqaQueryField";
        public const string CanvasCreateUsers = "CanvasCreateUsers";
        public const string CanvasEnrollStudentsIntoCourseSection = "CanvasEnrollStudentsIntoCourseSection";
        public const string CanvasGetQuizzesByCourses = "CanvasGetQuizzesByCourses";
        public const string CanvasGetSubmissionsByQuizzes = "CanvasGetSubmissionsByQuizzes";
        public const string RecycleAppPool = "RecycleAppPool";
        public const string Time = "Time";
        public const string EventRegistrantId = "EventRegistrantId";
        public const string LoginUser = "LoginUser";
        public const string LoginByUsername = "LoginByUsername";
        public const string RestartWindowsService = "RestartWindowsService";
        public const string FlushCache = "FlushCache";
        public const string HideControlById = "HideControlById";
        public const string DynamicGroupUpdate = "DynamicGroupUpdate";
        public const string EmptyCart = "EmptyCart";
        public const string DeleteKeysFromCacheBySearchString = "DeleteKeysFromCacheBySearchString";
        public const string PostBatch = "PostBatch";
        public const string CreateContentPage = "CreateContentPage";
        public const string AddNewPerson = "AddNewPerson";
        /// <summary>
        /// Unlike most keys, this value has spaces and differs in case from its field name, and
        /// matching text must reproduce it exactly.
        /// </summary>
        public const string AddNewOrganisation = "Add new Organisation";
        public const string RawUrl = "RawUrl";
        public const string CartRemoveItems = "CartRemoveItems";
        public const string CartAddDiscountCoupon = "CartAddDiscountCoupon";
        public const string CartRemoveDiscountCoupon = "CartRemoveDiscountCoupon";
        public const string DiscountCodeAdd = "DiscountCodeAdd";
        public const string DiscountCodeRemove = "DiscountCodeRemove";
        public const string CartGetDiscountValue = "CartGetDiscountValue";
        public const string CartAddProductToCart = "CartAddProductToCart";
        public const string GetValueofControl = "GetValueofControl";
        public const string EventTarget = "EventTarget";
        public const string GetAspNetSessionId = "GetAspNetSessionId";
        public const string SetSessionVariable = "SetSessionVariable";
        public const string GetSessionVariable = "GetSessionVariable";
        public const string DeleteSessionVariable = "DeleteSessionVariable";
        public const string DocuSign = "DocuSign";
        public const string DocuSignDocumentDownload = "DocuSignDocumentDownload";
        public const string RestOauth2TokenVerification = "RestOauth2TokenVerification";
        public const string RestOutput = "RestOutput";
        public const string RestGetPostData = "RestGetPostData";
        public const string RestSetHttpStatusCode = "RestSetHttpStatusCode";
        public const string RestGetHttpMethod = "RestGetHttpMetthod";
        public const string SetOnBehalfOfContact = "SetOnBehalfOfContact";
        public const string ResetOnBehalfOfContact = "ResetOnBehalfOfContact";
        public const string RestGetRouteData = "RestGetRouteData";
        public const string ExportToCsvFromIqa = "ExportToCsvFromIqa";
        public const string CreatePdfFromHtml = "CreatePdfFromHtml";
        public const string GoogleMaps = "GoogleMaps";
        public const string ContentRecordKey = "ContentRecordKey";
        public const string CommunicationsTemplate = "CommunicationsTemplate";
        public const string QrCodeGenerator = "QrCodeGenerator";
        public const string CartGetOrderId = "CartGetOrderId";
        public const string D2LEnrollRegistrant = "D2LEnrollRegistrant";
        public const string D2LSingleSignOn = "D2LSingleSignOn";
        public const string D2LGetAwards = "D2LGetAwards";
        public const string D2LGetAwardsByUserIdAndCourseId = "D2LGetAwardsByUserIdAndCourseId";
        public const string D2LGetGradeByUserIdAndCourseId = "D2LGetGradeByUserIdAndCourseId";
        public const string D2LGetGrades = "D2LGetGrades";
        public const string ApiBasicAuthVerification = "ApiBasicAuthVerification";
        public const string BrainTreePayPalCheckout = "BrainTreePayPalCheckout";
        public const string IqaQueryHasRows = "IqaQueryHasRows";
        public const string IqaGetSqlCommandText = "IqaGetSqlCommandText";
        public const string GoCardlessInitiateMandateRedirectFlow = "GoCardlessInitiateMandateRedirectFlow";
        public const string GoCardlessCompleteMandateRedirectFlow = "GoCardlessCompleteMandateRedirectFlow";
        public const string GoCardlessSetupSubscription = "GoCardlessSetupSubscription";
        public const string GoCardlessChangeSubscription = "GoCardlessChangeSubscription";
        public const string GoCardlessCancelMandate = "GoCardlessCancelMandate";
        public const string GoCardlessCancelPayment = "GoCardlessCancelPayment";
        public const string GoCardlessSetupPayment = "GoCardlessSetupPayment";
        public const string GoCardlessSetupPaymentsInBulk = "GoCardlessSetupPaymentsInBulk";
        public const string DundasLogOn = "DundasLogOn";
        public const string MailChimpBatchProcessing = "MailChimpBatchProcessing";
        public const string MailChimpBatchStatus = "MailChimpBatchStatus";
        public const string MailChimpSetupCampaign = "MailChimpSetupCampaign";
        public const string MailChimpUpdateContentOfCampaign = "MailChimpUpdateContentOfCampaign";
        public const string VatNumberTextBox = "VatNumberTextBox";
        public const string NewPartyId = "NewPartyId";
        public const string UpdatePersonById = "UpdatePersonById";
        public const string DeletePartyById = "DeletePartyById";
        public const string EventRegistration = "EventRegistration";
        public const string MultiSelectListBox = "MultiSelectListBox";
        public const string BrowserFingerPrint = "BrowserFingerPrint";
        public const string BrowserGeoLocation = "BrowserGeoLocation";
        public const string CookieSet = "CookieSet";
        public const string CookieGet = "CookieGet";
        public const string SagePayDirectMethod = "SagePayDirectMethod";
        public const string SagePayServerIntegration = "SagePayServerIntegration";
        public const string SagePayVoidPayment = "SagePayVoidPayment";
        public const string IntelliSoftwareSms = "IntelliSoftwareSms";
        public const string GetPassword = "GetPassword";
        public const string CartPayOff = "CartPayOff";
        public const string DllWrapper = "DllWrapper";
        public const string iBoCreateBatch = "iBoCreateBatch";
        public const string iBoGiftTransaction = "iBoGiftTransaction";
        public const string BulkSendEmails = "BulkSendEmails";
        public const string HeaderAddContent = "HeaderAddContent";
        public const string SharepointUploadFile = "SharepointUploadFile";
        public const string ShareFileUploadFile = "ShareFileUploadFile";
        public const string ShareFileCreateFolders = "ShareFileCreateFolders";
        public const string SetPageIsValidToTrueOrFalse = "SetPageIsValidToTrueOrFalse";
        public const string BoltGetTrainingItems = "BoltGetTrainingItems";
        public const string BoltCreateUsers = "BoltCreateUsers";
        public const string BoltUpdateUsers = "BoltUpdateUsers";
        public const string BoltPersonalTrainingItemsAutomation = "BoltPersonalTrainingItemsAutomation";
        public const string BoltGetStatusOfPersonalTrainingItems = "BoltGetStatusOfPersonalTrainingItems";

        public const string BoltCreateOrganisationalUnits = "BoltCreateOrganisationalUnits";
        public const string BoltUpdateOrganisationalUnits = "BoltUpdateOrganisationalUnits";
  
        #endregion biBo Control Definitions
        #region Nested type: AvailableSettings

        /// <summary>
        /// Holds one setting name for each ControlCollection property, 28 in all, and each value
        /// equals its property name. They are constants, so no instance is needed. The order here
        /// differs from the positional order ToString writes, for example ReadOnly is fifth here
        /// but is field 22 in the text. So this list cannot be used to index serialized fields.
        /// </summary>
        public struct AvailableSettings
        {
            public const string ControlId = "ControlId";
            /// <summary>
            /// Label and UrlParameter here are separate from the outer CoDefinition constants with
            /// the same text; inside this struct the simple names mean these.
            /// </summary>
            public const string Label = "Label";
            public const string Type = "Type";
            public const string Required = "Required";
            public const string ReadOnly = "ReadOnly";
            public const string Length = "Length";
            public const string TypeOfValues = "TypeOfValues";
            public const string Values = "Values";
            public const string Dll = "Dll";
            public const string Class = "Class";
            public const string Method = "Method";
            public const string Caption = "Caption";
            public const string Masking = "Masking";
            public const string UrlParameter = "UrlParameter";
            public const string SpParameter = "SpParameter";
            public const string StoredProcedure = "StoredProcedure";
            public const string AllowedFileExtensions = "AllowedFileExtensions";
            public const string MaxFileSize = "MaxFileSize";
            public const string RenderPanelField = "RenderPanelField";
            public const string CssClass = "CssClass";
            public const string PositionCaption = "PositionCaption";
            public const string ShowHide = "ShowHide";
            public const string ValueFromIqa = "ValueFromIqa";
            public const string CausesPostback = "CausesPostback";
            public const string DataAttributes = "DataAttributes";
            public const string EncryptData = "EncryptData";
            public const string DecryptData = "DecryptData";
            public const string ReloadValue = "ReloadValue";
        }

        #endregion
        #region Nested type: ControlCollection

        /// <summary>
        /// The class can be saved in two independent ways. The [Serializable] and [DataContract]
        /// attributes let standard .NET serializers handle the DataMember properties by name.
        /// ToString and the string constructor use a custom positional text format. A new property
        /// has to be added to both: appended at the end of ToString, and read in the parser behind
        /// its own Count check so that shorter strings still load.
        /// </summary>
        [Serializable]
        [DataContract]
        public class ControlCollection
        {
            /// <summary>
            /// Generates a random id. Every constructor except the string one sets PositionCaption
            /// to 3; all other members keep type defaults (null strings, false, 0).
            /// </summary>
            public ControlCollection()
            {
                ControlId = Guid.NewGuid();
                PositionCaption = 3;
            }

            /// <summary>
            /// Keeps the caller's id instead of generating one, and sets nothing else besides
            /// PositionCaption.
            /// </summary>
            public ControlCollection(Guid controlId)
            {
                ControlId = controlId;
                PositionCaption = 3;
            }

            /// <summary>
            /// Unlike the overload that generates an id, this one never sets ValueFromIqa, even for
            /// an AfdAddressControl type.
            /// </summary>
            public ControlCollection(Guid controlId, string label, string type, bool required = false, string values = "")
            {
                ControlId = controlId;
                // Example: label "x" with type Column gives Label "col1", Length 12 and
                // UrlParameter "md". Label "x" with type TextBox gives Label "x", Length 0 and an
                // empty UrlParameter.
                Label = type == Column ? "col1" : label;
                Length = type == Column ? 12 : 0;
                UrlParameter = type == Column ? "md" : string.Empty;
                Type = type;
                Required = required;
                Values = values;
                PositionCaption = 3;
            }

            /// <summary>
            /// Generates a new id and applies the same Column rules as the overload above.
            /// </summary>
            public ControlCollection(string label, string type, bool required = false, string values = "")
            {
                ControlId = Guid.NewGuid();
                Label = type == Column ? "col1" : label;
                Length = type == Column ? 12 : 0;
                UrlParameter = type == Column ? "md" : string.Empty;
                Type = type;
                Required = required;
                Values = values;
                // Only the AfdAddressControl type gets this preset. Every other type gets an empty
                // string here, not null.
                ValueFromIqa = type == AfdAddressControl
                    ? "$/Drarator/WebToolz/AfdPre-population;Address1;Address2;PostCode;City;StateProvince;Country;Phone;Fax;Email;AfdKey"
                    : string.Empty;
                PositionCaption = 3;
            }

            /// <summary>
            /// Reads the text produced by ToString and matches fields by position: index 0 is
            /// ControlId, 1 Label, 2 Type, and so on through 27 ReloadValue. Indices 0 to 19 are
            /// required. Indices 20 to 27 are read only when present, so shorter strings still load
            /// and the missing fields keep their defaults.
            /// </summary>
            public ControlCollection(string serializedControlCollection)
            {
                // Null or empty input returns at once. ControlId stays Guid.Empty and
                // PositionCaption stays 0, not the 3 the other constructors set.
                if (string.IsNullOrEmpty(serializedControlCollection)) return;

                // Decoding reverses the UrlEncode in ToString. Text that was never encoded is
                // decoded too, so any "+" in it becomes a space.
                serializedControlCollection = System.Net.WebUtility.UrlDecode(serializedControlCollection);
                var controlCollectionStringAsList = new System.Collections.Generic.List<string>();

                // Two formats are accepted. Text containing both "{|" and "|}" is taken as the
                // piped form ToString writes. Any other text is taken as the plain-brace form,
                // where each field sits in "{...}" and fields are joined by ":".
                if (serializedControlCollection.Contains("{|") && serializedControlCollection.Contains("|}"))
                {
                    // The split on "|}:{|" leaves the outer markers on the first and last pieces.
                    // For "{{|id|}:{|Name|}:{|TextBox|}}" the pieces are "{{|id", "Name" and
                    // "TextBox|}}". A field value that itself contains "|}:{|" would split into
                    // extra pieces and shift every later index.
                    controlCollectionStringAsList = System.Text.RegularExpressions.Regex.Split(serializedControlCollection, "\\|}:{\\|")
                                                                              .ToList();
                    controlCollectionStringAsList = controlCollectionStringAsList.Select(s =>
                                                                                         {
                                                                                             // The longer markers are removed first. Removing
                                                                                             // "{|" first would turn "{{|id" into "{id", and
                                                                                             // removing "|}" first would turn "TextBox|}}" into
                                                                                             // "TextBox}". These replacements run over whole
                                                                                             // pieces, so the marker sequences also vanish from
                                                                                             // inside field values.
                                                                                             s = s.Replace("{{|", string.Empty)
                                                                                                  .Replace("|}}", string.Empty)
                                                                                                  .Replace("|}", string.Empty)
                                                                                                  .Replace("{|", string.Empty);
                                                                                             return s;
                                                                                         })
                                                                              .ToList();
                }
                else
                {
                    // Plain-brace form: "{a}:{b}:{c}" splits on "}:{" into "{a", "b" and "c}", and
                    // the next step strips the braces.
                    controlCollectionStringAsList = System.Text.RegularExpressions.Regex.Split(serializedControlCollection, "}:{")
                                                                              .ToList();
                    controlCollectionStringAsList = controlCollectionStringAsList.Select(s =>
                                                                                         {
                                                                                             // Every brace is removed, including any inside a
                                                                                             // field value.
                                                                                             s = s.Replace("{", string.Empty)
                                                                                                  .Replace("}", string.Empty);
                                                                                             return s;
                                                                                         })
                                                                              .ToList();
                }

                // With fewer than 20 pieces one of these indexers throws
                // ArgumentOutOfRangeException. A piece that is not a valid Guid, bool or int
                // throws FormatException. Either way construction fails and no object is produced.
                ControlId = Guid.Parse(controlCollectionStringAsList[0]);
                Label = controlCollectionStringAsList[1];
                Type = controlCollectionStringAsList[2];
                // bool.Parse accepts "True" and "False" in any letter case, which matches how
                // ToString writes bool fields. An empty piece throws.
                Required = bool.Parse(controlCollectionStringAsList[3]);
                Length = int.Parse(controlCollectionStringAsList[4]);
                TypeOfValues = controlCollectionStringAsList[5];
                Values = controlCollectionStringAsList[6];
                Dll = controlCollectionStringAsList[7];
                Class = controlCollectionStringAsList[8];
                Method = controlCollectionStringAsList[9];
                Caption = controlCollectionStringAsList[10];
                Masking = controlCollectionStringAsList[11];
                UrlParameter = controlCollectionStringAsList[12];
                SpParameter = controlCollectionStringAsList[13];
                StoredProcedure = controlCollectionStringAsList[14];
                AllowedFileExtensions = controlCollectionStringAsList[15];
                // Like Length, MaxFileSize and PositionCaption must be plain integers, and an
                // empty piece throws.
                MaxFileSize = int.Parse(controlCollectionStringAsList[16]);
                CssClass = controlCollectionStringAsList[17];
                RenderPanelField = bool.Parse(controlCollectionStringAsList[18]);
                PositionCaption = int.Parse(controlCollectionStringAsList[19]);

                // Each optional field checks the count only for its own index. For example, a
                // 22-piece string fills ShowHide and ValueFromIqa, while ReadOnly through
                // ReloadValue stay false or null.
                if (controlCollectionStringAsList.Count >= 21)
                    ShowHide = controlCollectionStringAsList[20];

                if (controlCollectionStringAsList.Count >= 22)
                    ValueFromIqa = controlCollectionStringAsList[21];

                if (controlCollectionStringAsList.Count >= 23)
                    ReadOnly = bool.Parse(controlCollectionStringAsList[22]);

                if (controlCollectionStringAsList.Count >= 24)
                    CausesPostback = bool.Parse(controlCollectionStringAsList[23]);

                if (controlCollectionStringAsList.Count >= 25)
                    DataAttributes = controlCollectionStringAsList[24];

                if (controlCollectionStringAsList.Count >= 26)
                    EncryptData = bool.Parse(controlCollectionStringAsList[25]);

                if (controlCollectionStringAsList.Count >= 27)
                    DecryptData = bool.Parse(controlCollectionStringAsList[26]);

                if (controlCollectionStringAsList.Count >= 28)
                    ReloadValue = bool.Parse(controlCollectionStringAsList[27]);
            }

            /// <summary>
            /// Each field is wrapped as "{|value|}", the fields are joined by ":", the whole is
            /// enclosed in one more brace pair, and the result is URL-encoded. Null strings become
            /// empty text, so after a round trip a null Label comes back as an empty one.
            /// </summary>
            public override string ToString()
            {
                // The field order here is what the parser relies on. Moving a field breaks
                // existing strings, so a new field belongs just before the closing "|}}".
                var serializedControlCollection = "{{|"
                                                  + ControlId
                                                  + "|}:{|"
                                                  + Label
                                                  + "|}:{|"
                                                  + Type
                                                  + "|}:{|"
                                                  + Required
                                                  + "|}:{|"
                                                  + Length
                                                  + "|}:{|"
                                                  + TypeOfValues
                                                  + "|}:{|"
                                                  + Values
                                                  + "|}:{|"
                                                  + Dll
                                                  + "|}:{|"
                                                  + Class
                                                  + "|}:{|"
                                                  + Method
                                                  + "|}:{|"
                                                  + Caption
                                                  + "|}:{|"
                                                  + Masking
                                                  + "|}:{|"
                                                  + UrlParameter
                                                  + "|}:{|"
                                                  + SpParameter
                                                  + "|}:{|"
                                                  + StoredProcedure
                                                  + "|}:{|"
                                                  + AllowedFileExtensions
                                                  + "|}:{|"
                                                  + MaxFileSize
                                                  + "|}:{|"
                                                  + CssClass
                                                  + "|}:{|"
                                                  + RenderPanelField
                                                  + "|}:{|"
                                                  + PositionCaption
                                                  + "|}:{|"
                                                  + ShowHide
                                                  + "|}:{|"
                                                  + ValueFromIqa
                                                  + "|}:{|"
                                                  + ReadOnly
                                                  + "|}:{|"
                                                  + CausesPostback
                                                  + "|}:{|"
                                                  + DataAttributes
                                                  + "|}:{|"
                                                  + EncryptData
                                                  + "|}:{|"
                                                  + DecryptData
                                                  + "|}:{|"
                                                  + ReloadValue
                                                  + "|}}";
                // Encoding turns the pipes, braces and spaces into escapes, which the string
                // constructor decodes before splitting, so the text can be carried in a URL or
                // form value.
                serializedControlCollection = System.Net.WebUtility.UrlEncode(serializedControlCollection);
                return serializedControlCollection;
            }

            /// <summary>
            /// With [DataMember] on each property, DataContractSerializer writes them by name,
            /// independent of ToString's positional order.
            /// </summary>
            [DataMember] public Guid ControlId { get; set; }
            [DataMember] public string Label { get; set; }
            [DataMember] public string Type { get; set; }
            [DataMember] public bool Required { get; set; }
            [DataMember] public bool ReadOnly { get; set; }
            [DataMember] public bool CausesPostback { get; set; }
            [DataMember] public string DataAttributes { get; set; }
            [DataMember] public int Length { get; set; }
            [DataMember] public string TypeOfValues { get; set; }
            [DataMember] public string Values { get; set; }
            [DataMember] public string Dll { get; set; }
            [DataMember] public string Class { get; set; }
            [DataMember] public string Method { get; set; }
            [DataMember] public string Caption { get; set; }
            [DataMember] public string Masking { get; set; }
            [DataMember] public string UrlParameter { get; set; }
            [DataMember] public string SpParameter { get; set; }
            [DataMember] public string StoredProcedure { get; set; }
            [DataMember] public string AllowedFileExtensions { get; set; }
            [DataMember] public int MaxFileSize { get; set; }
            [DataMember] public string CssClass { get; set; }
            [DataMember] public bool RenderPanelField { get; set; }
            [DataMember] public bool EncryptData { get; set; }
            [DataMember] public bool DecryptData { get; set; }
            [DataMember] public bool ReloadValue { get; set; }
            /// <summary>
            /// Every constructor except the string one sets this to 3; a parsed string supplies it
            /// from index 19.
            /// </summary>
            [DataMember] public int PositionCaption { get; set; }
            [DataMember] public string ShowHide { get; set; }
            [DataMember] public string ValueFromIqa { get; set; }
        }

        #endregion
    }
}
