/*
 * Turns XML instructions into side effects on the membership and commerce services, the file
 * system and the session. Each handler parses its XML string and bails out on empty input. On
 * malformed XML it records a message in the shared _errorOutputs list and returns. It then acts
 * once per matching element: it updates a contact, writes PDFs or QR images, adds or deletes
 * promotions, or fills and submits an event cart. The class-level entityManager field serves the
 * contact lookup and the promotion calls. The contact update and each event registration create
 * their own EntityManager("manager"). ResetOnBehalfOfContact clears an on-behalf-of selection and
 * reloads the page.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Globalization;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.ClientServices;
using Asi.Soa.Commerce.DataContracts;
using Asi.Soa.Membership.DataContracts;
using Drarator.Library;
using QRCoder;
using System.Drawing.Imaging;
using Asi.Soa.Events.DataContracts;
using Asi.Security.Utility;
using System.Collections.Specialized;
using Asi.Web.UI;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using System.IdentityModel;
using SelectPdf;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        /// <summary>
        /// Applies the child values of a person element to the matching Party record and saves it
        /// as a PersonData. Only child elements that are present overwrite fields; absent ones
        /// leave the stored values unchanged.
        /// </summary>
        void UpdateContactRecord(XElement person)
        {
            // The lookup key is the person's ID element, matched exactly against PartyId.
            QueryData query = new QueryData("Party");
            query.Criteria = new CriteriaDataCollection
            {
                 CriteriaData.Equal("PartyId", person.Element("ID").Value)
            };

            FindResultsData results = entityManager.Find(query);
            // Zero or several matches skip the update silently, so a wrong ID produces no error
            // message.
            if (results.Result.Count == 1)
            {
                // The same result is cast twice; only personData is used by the field updates
                // below.
                PersonData personData = results.Result[0] as PersonData;
                PartySummaryData partySummaryData = results.Result[0] as PartySummaryData;
                if (person.Descendants("FirstName").Any()) personData.PersonName.FirstName = person.Element("FirstName").Value;
                if (person.Descendants("LastName").Any()) personData.PersonName.LastName = person.Element("LastName").Value;
                if (person.Descendants("Prefix").Any()) personData.PersonName.NamePrefix = person.Element("Prefix").Value;
                if (person.Descendants("Suffix").Any()) personData.PersonName.NameSuffix = person.Element("Suffix").Value;
                if (person.Descendants("InformalName").Any()) personData.PersonName.InformalName = person.Element("InformalName").Value;
                if (person.Descendants("MiddleName").Any()) personData.PersonName.MiddleName = person.Element("MiddleName").Value;
                if (person.Descendants("Designation").Any()) personData.PersonName.Designation = person.Element("Designation").Value;
                // DateTime.Parse uses the current culture, so the date format in the XML must
                // match the server's culture.
                if (person.Descendants("BirthDate").Any()) personData.BirthDate = DateTime.Parse(person.Element("BirthDate").Value);
                // Only emails whose type is "_Primary" receive the new address. If the person has
                // no primary email entry, the value is dropped and no email is added.
                if (person.Descendants("Email").Any()) personData.Emails.Where(e => e.EmailType == "_Primary").ToList().ForEach(e => e.Address = person.Element("Email").Value);
                if (person.Descendants("FunctionalTitle").Any()) personData.FunctionalTitle = person.Element("FunctionalTitle").Value;
                // "F" in any letter case maps to Female; every other value, including an empty
                // one, maps to Male.
                if (person.Descendants("Gender").Any()) personData.Gender = person.Element("Gender").Value.Equals("F", StringComparison.CurrentCultureIgnoreCase) ? GenderData.Female : GenderData.Male;
                if (person.Descendants("WebsiteUrl").Any()) personData.WebsiteUrl = person.Element("WebsiteUrl").Value;
                // The primary organization object is created on demand, so OrgId and OrgName can
                // each be set even when the person had no organization before.
                if (person.Descendants("OrgId").Any()) (personData.PrimaryOrganization ??= new PrimaryOrganizationInformationData()).OrganizationPartyId = person.Element("OrgId").Value;
                if (person.Descendants("OrgName").Any()) (personData.PrimaryOrganization ??= new PrimaryOrganizationInformationData()).Name = person.Element("OrgName").Value;
                string customerType = person.Descendants("CustomerTypeCode")?.FirstOrDefault()?.Value;
                // A non-empty CustomerTypeCode replaces the whole AdditionalAttributes collection
                // with a single entry rather than merging into the existing attributes.
                if (!string.IsNullOrEmpty(customerType)) personData.AdditionalAttributes =
                    new GenericPropertyDataCollection() {
                        { "CustomerTypeCode", person.Descendants("CustomerTypeCode").FirstOrDefault().Value } 
                    };
                // The save goes through a newly created EntityManager named "manager", while the
                // lookup above used the class-level field.
                EntityManager entityManager = new EntityManager("manager");
                ValidateResultsData<PersonData> updateResult = entityManager.Update<PersonData>(personData);
                if (!updateResult.IsValid)
                {
                    // A failed validation is reported but not thrown, so the caller carries on
                    // with its remaining work.
                    _errorOutputs.Add("Update person SOA: " + updateResult.ValidationResults.Summary);
                }
            }
        }

        /// <summary>
        /// Renders each Pdf element's Html to a PDF file at its FileName, driven by optional layout
        /// elements. Defaults are Letter, portrait and zero margins.
        /// </summary>
        void PdfFromHtml(string pdfXmlString)
        {
            if (String.IsNullOrEmpty(pdfXmlString)) return;
            // Starts empty so the variable is assigned even if parsing fails; the catch returns
            // before it is used.
            XDocument pdfDocument = new XDocument();
            try
            {
                pdfDocument = XDocument.Parse(pdfXmlString);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add(String.Format("PdfFromHtml XML: {0}<br>{1}", ex.Message, ex.InnerException));
                return;
            }
            //Converter
            var converter = new HtmlToPdf();
            // One converter is shared by every Pdf element. WebPageWidth, WebPageHeight,
            // WebPageFixedSize and the AutoFit modes set by an earlier element stay in force for
            // later elements that omit them. Page size, orientation and margins are reassigned on
            // each pass.
            foreach (var pdfXml in pdfDocument.Descendants("Pdf"))
            {
                // These are reset on every pass, so each document starts as Letter portrait unless
                // its own elements say otherwise.
                PdfPageOrientation orientation = PdfPageOrientation.Portrait;
                PdfPageSize pageSize = PdfPageSize.Letter;
                // Only "A4" changes the size. "Letter" and any unrecognised value keep Letter.
                if(pdfXml.Element("PageSize")!=null)
                    switch(pdfXml.Element("PageSize").Value)
                    {
                        case "A4":
                            pageSize = PdfPageSize.A4;
                            break;
                        case "Letter":
                        default:
                            break;
                    }
                // The match is exact and case-sensitive: "landscape" leaves the page in portrait.
                if(pdfXml.Element("PageOrientation")!=null && pdfXml.Element("PageOrientation").Value.Equals("Landscape")) orientation = PdfPageOrientation.Landscape;
                //Settings
                if (pdfXml.Element("PageWidth") != null)
                {
                    // PageHeight is read only inside this branch, so a height without a width is
                    // ignored. Non-numeric values make int.Parse throw, and nothing in this method
                    // catches that.
                    converter.Options.WebPageWidth = int.Parse(pdfXml.Element("PageWidth").Value);
                    if (pdfXml.Element("PageHeight") != null) converter.Options.WebPageHeight = int.Parse(pdfXml.Element("PageHeight").Value);
                }
                // bool.Parse accepts "true" or "false" in any case; other text throws.
                if (pdfXml.Element("WebPageFixedSize") != null) converter.Options.WebPageFixedSize = bool.Parse(pdfXml.Element("WebPageFixedSize").Value);
                if (pdfXml.Element("AutoFitWidth") != null)
                {
                    switch(pdfXml.Element("AutoFitWidth").Value)
                    {
                        case "AutoFit":
                            converter.Options.AutoFitWidth = HtmlToPdfPageFitMode.AutoFit;
                            break;
                        case "NoAdjustment":
                            converter.Options.AutoFitWidth = HtmlToPdfPageFitMode.NoAdjustment;
                            break;
                        case "ShrinkOnly":
                            converter.Options.AutoFitWidth = HtmlToPdfPageFitMode.ShrinkOnly;
                            break;
                    }
                }
                if (pdfXml.Element("AutoFitHeight") != null)
                {
                    switch (pdfXml.Element("AutoFitHeight").Value)
                    {
                        case "AutoFit":
                            converter.Options.AutoFitHeight = HtmlToPdfPageFitMode.AutoFit;
                            break;
                        case "NoAdjustment":
                            converter.Options.AutoFitHeight = HtmlToPdfPageFitMode.NoAdjustment;
                            break;
                        case "ShrinkOnly":
                            converter.Options.AutoFitHeight = HtmlToPdfPageFitMode.ShrinkOnly;
                            break;
                    }
                }
                // Headers and footers are always turned off, whatever the XML contains.
                converter.Options.DisplayHeader = false;
                converter.Options.DisplayFooter = false;
                converter.Options.PdfPageSize = pageSize;
                converter.Options.PdfPageOrientation = orientation;
                // Each missing margin falls back to 0. For example, only MarginTop of 36 gives a
                // 36-unit top margin and no margin on the other three sides.
                converter.Options.MarginBottom = pdfXml.Element("MarginBottom") == null ? 0 : int.Parse(pdfXml.Element("MarginBottom").Value);
                converter.Options.MarginTop = pdfXml.Element("MarginTop") == null ? 0 : int.Parse(pdfXml.Element("MarginTop").Value);
                converter.Options.MarginLeft = pdfXml.Element("MarginLeft") == null ? 0 : int.Parse(pdfXml.Element("MarginLeft").Value);
                converter.Options.MarginRight = pdfXml.Element("MarginRight") == null ? 0 : int.Parse(pdfXml.Element("MarginRight").Value);
                // create a new pdf document converting an html string
                var doc = converter.ConvertHtmlString(pdfXml.Element("Html").Value);
                // The try/finally makes sure the converted document is closed even when page
                // removal or saving throws.
                try
                {
                    // The mere presence of RemoveSecondPage is enough, since its value is never
                    // read. Only the page at index 1 is dropped, and only when the document has at
                    // least two pages.
                    if (pdfXml.Element("RemoveSecondPage") != null && doc.Pages.Count > 1) doc.Pages.RemoveAt(1);
                    //Save
                    doc.Save(pdfXml.Element("FileName").Value);
                }
                finally
                {
                    // Closing releases the document after each save; the converter object itself
                    // is reused for the next element.
                    doc.Close();
                }
            }
        }

        /// <summary>
        /// Creates one whole-order percentage promotion per DiscountCode element, each with a fresh
        /// GUID as its PromotionId.
        /// </summary>
        public void AddDiscountCodePercentAmount(string discountCodeXmlString)
        {
            if (String.IsNullOrEmpty(discountCodeXmlString)) return;
            XDocument discountCodeXml = new XDocument();
            try
            {
                discountCodeXml = XDocument.Parse(discountCodeXmlString);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("Discount Code XML: " + ex.Message);
                return;
            }
            // Validity is judged over the whole document: a Code, a Name and a Percent must exist
            // somewhere, not necessarily inside each DiscountCode.
            if (!discountCodeXml.Descendants("Code").Any()
                || !discountCodeXml.Descendants("Name").Any()
                || !discountCodeXml.Descendants("Percent").Any()
                )
            {
                _errorOutputs.Add("Discount Code XML not valid.");
            }
            else
            {
                // A document that passes the check but holds no DiscountCode element adds nothing
                // and reports nothing.
                foreach (var discountCodeItem in discountCodeXml.Descendants("DiscountCode"))
                {
                    // Percent must be a whole number, so "12.5" makes int.Parse throw. The amount
                    // is fixed at zero because the rule is percent-based.
                    SpecialPriceRuleData orderPromotionRule = new SpecialPriceRuleData
                    {
                        Percent = int.Parse(discountCodeItem.Descendants("Percent").FirstOrDefault().Value)
                        ,
                        RuleType = SpecialPriceRuleTypeData.Percent,
                        Amount = new MonetaryAmountData
                        {
                            Amount = 0.00M
                        }
                    };
                    // The item-class and item detail collections are set to empty, so the
                    // promotion applies only through the order-level rule.
                    PromotionData promotion = new PromotionData
                    {
                        OrderPromotionDetails = orderPromotionRule,
                        ItemClassPromotionDetails = new ItemClassPromotionDetailDataCollection(),
                        ItemPromotionDetails = new ItemPromotionDetailDataCollection(),
                        PromotionCode = discountCodeItem.Descendants("Code").FirstOrDefault().Value,
                        PromotionId = System.Guid.NewGuid().ToString(),
                        PromotionName = discountCodeItem.Descendants("Name").FirstOrDefault().Value
                    };
                    // Each promotion is added separately, so a failure on one item does not stop
                    // the items after it.
                    ValidateResultsData<PromotionData> result = entityManager.Add<PromotionData>(promotion);
                    if (result.IsValid == false)
                    {
                        // Validation summaries are joined with HTML line breaks, matching the
                        // other messages in _errorOutputs that are shown as HTML.
                        _errorOutputs.Add(string.Join("<br>", result.ValidationResults.Summary));
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the promotion whose PromotionCode matches each DiscountCode element's Code.
        /// </summary>
        public void RemoveDiscountCode(string discountCodeXmlString)
        {
            if (String.IsNullOrEmpty(discountCodeXmlString)) return;
            XDocument discountCodeXml = new XDocument();
            try
            {
                discountCodeXml = XDocument.Parse(discountCodeXmlString);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("Discount Code XML: " + ex.Message);
                return;
            }
            // Only the presence of some Code element anywhere is checked before the loop starts.
            if (!discountCodeXml.Descendants("Code").Any()
                )
            {
                _errorOutputs.Add("Discount Code XML not valid.");
            }
            else
            {
                foreach (var discountCodeItem in discountCodeXml.Descendants("DiscountCode"))
                {
                    // The match is exact on PromotionCode. Element("Code") reads only a direct
                    // child of the DiscountCode element.
                    FindResultsData promotionsToDelete = entityManager.Find(new QueryData("Promotion")
                    {
                        Criteria = new CriteriaDataCollection()
                            {
                                CriteriaData.Equal("PromotionCode", discountCodeItem.Element("Code").Value)
                            }
                    });
                    // When several promotions share a code, only the first returned is deleted. A
                    // code with no match is skipped without any message.
                    if (promotionsToDelete.Result.Count > 0)
                    {
                        entityManager.Delete((PromotionData)promotionsToDelete.Result[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one QR code image per QrCode element to its FilePath. Missing options fall back
        /// to defaults: error correction Q, 20 pixels per module, black on white, no quiet zone,
        /// and JPEG.
        /// </summary>
        void QrCoder(string qrCoderXmlString)
        {
            if (!string.IsNullOrEmpty(qrCoderXmlString))
            {
                XDocument xml = new XDocument();
                try
                {
                    xml = XDocument.Parse(qrCoderXmlString);
                }
                catch (Exception ex)
                {
                    _errorOutputs.Add(string.Format("QrCoder XML: {0}<br>{1}", ex.Message, ex.InnerException));
                    return;
                }
                // Counts QrCode elements from 1 so that error messages can say which element
                // failed.
                int QrLine = 0;
                using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
                {
                    foreach (var qrCodeItem in xml.Descendants("QrCode"))
                    {
                        QrLine++;
                        if (qrCodeItem.Element("Content") != null)
                        {
                            // Q is kept for a missing ECCLevel and for any value other than "H",
                            // "L" or "M".
                            QRCodeGenerator.ECCLevel eccLevel = QRCodeGenerator.ECCLevel.Q;
                            if (qrCodeItem.Element("ECCLevel") != null)
                            {
                                switch (qrCodeItem.Element("ECCLevel").Value)
                                {
                                    case "H": eccLevel = QRCodeGenerator.ECCLevel.H; break;
                                    case "L": eccLevel = QRCodeGenerator.ECCLevel.L; break;
                                    case "M": eccLevel = QRCodeGenerator.ECCLevel.M; break;
                                }
                            }
                            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrCodeItem.Element("Content").Value, eccLevel))
                            {
                                int pixels = 0;
                                // TryParse leaves pixels at 0 when the text is not a number.
                                if (qrCodeItem.Element("PixelsPerModule") != null) int.TryParse(qrCodeItem.Element("PixelsPerModule").Value, out pixels);
                                // Zero covers a missing element, unparsable text and an explicit
                                // "0"; all three become 20. A negative value is passed through
                                // unchanged.
                                if (pixels == 0) pixels = 20;
                                string darkModulesColor = qrCodeItem.Element("DarkModulesColor") == null ? "#000000" : qrCodeItem.Element("DarkModulesColor").Value;
                                string lightModulesColor = qrCodeItem.Element("LightModulesColor") == null ? "#ffffff" : qrCodeItem.Element("LightModulesColor").Value;
                                // Quiet zones are drawn only for the exact text "1". "true" and a
                                // missing element both mean no quiet zone.
                                bool drawQuietZones = qrCodeItem.Element("DrawQuietZones") == null ? false : (qrCodeItem.Element("DrawQuietZones").Value.Equals("1") ? true : false);
                                using QRCode qrCode = new QRCode(qrCodeData);
                                using System.Drawing.Bitmap qrCodeImage = qrCode.GetGraphic(pixels, darkModulesColor, lightModulesColor, drawQuietZones);
                                //Convert FileType into ImageFormat
                                ImageFormat fileType = ImageFormat.Jpeg;
                                // The file type is matched in lowercase only. "PNG", "jpg" or
                                // anything unlisted keeps JPEG.
                                if (qrCodeItem.Element("FileType") != null)
                                    switch (qrCodeItem.Element("FileType").Value)
                                    {
                                        case "png": fileType = ImageFormat.Png; break;
                                        case "gif": fileType = ImageFormat.Gif; break;
                                        case "bmp": fileType = ImageFormat.Bmp; break;
                                        case "tiff": fileType = ImageFormat.Tiff; break;
                                    }
                                // The image is generated before FilePath is checked, so a missing
                                // path costs a render and still only yields an error message.
                                if (qrCodeItem.Element("FilePath") != null) qrCodeImage.Save(qrCodeItem.Element("FilePath").Value, fileType);
                                else _errorOutputs.Add("QrCoder Line " + QrLine.ToString() + " XML: FilePath not defined");
                            }
                        }
                        else _errorOutputs.Add("QrCoder Line " + QrLine.ToString() + " XML: Content not defined");
                    }
                }
            }
        }

        /// <summary>
        /// Checks the events XML for the registration tags and then passes each EventRegistration
        /// element to EventRegistration.
        /// </summary>
        public void RegisterForAnEvent(CoDefinition.ControlCollection control, string eventXmlString)
        {
            /* IMPORTANT NOTES
             * https://help.imis.com/WebHelpFiles/WebToolz/Events/Adding_Event_to_Cart_with_Option_Functions.htm
             * 
             * */
            if (string.IsNullOrEmpty(eventXmlString)) return;
            XDocument eventsXml = new XDocument();
            try
            {
                eventsXml = XDocument.Parse(eventXmlString);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add(String.Format("Event Registration XML: {0}<br>{1}", ex.Message, ex.InnerException));
                return;
            }
            // Each required tag only has to appear somewhere in the document, not inside every
            // EventRegistration. An element missing one of them fails later, inside
            // EventRegistration.
            if (!eventsXml.Descendants("EventKey").Any()
                || !eventsXml.Descendants("PayorPartyId").Any()
                || !eventsXml.Descendants("RegistrantPartyId").Any()
                || !eventsXml.Descendants("RegistrationOption").Any()
                || !eventsXml.Descendants("RegistrationOptionPrice").Any()
                || !eventsXml.Descendants("ProgramItems").Any()
                || !eventsXml.Descendants("PaymentMethodId").Any()
                )
            {
                _errorOutputs.Add("Event Registrations XML: Definition is not correct. Important tags are missing.");
                return;
            }
            // The counter shows whether any EventRegistration element was present. Whether each
            // registration succeeded is not tracked here.
            int registrationCount = 0;
            foreach (var eventXml in eventsXml.Descendants("EventRegistration"))
            {
                EventRegistration(eventXml);
                registrationCount++;
            }
            // With no EventRegistration elements, the whole XML is echoed into the error output.
            if (registrationCount == 0)
                _errorOutputs.Add(string.Format("{0} did not process.", eventsXml));
        }

        /// <summary>
        /// https://help.imis.com/WebHelpFiles/WebToolz/Events/Adding_Event_with_Registrations_to_Cart.htm
        /// </summary>
        /// <param name="eventXml"></param>
        public void EventRegistration(XElement eventXml)
        {
            // Builds a cart for one registration: event, registration option, program functions
            // and a payment for the order total, then submits it. Each required value is read from
            // the first matching descendant.
            string eventKey = eventXml.Descendants("EventKey").FirstOrDefault().Value;
            EntityManager entityManager = new EntityManager("manager");
            string payorPartyId = eventXml.Descendants("PayorPartyId").FirstOrDefault().Value;
            string registrantPartyId = eventXml.Descendants("RegistrantPartyId").FirstOrDefault().Value;
            string registrationOption = eventXml.Descendants("RegistrationOption").FirstOrDefault().Value;
            // Prices are given in hundredths, so "2500" becomes 25.00. AllowDecimalPoint allows no
            // sign or thousands separator, so "-5" or "1,000" makes the parse throw.
            decimal registrationOptionPrice = decimal.Parse(eventXml.Descendants("RegistrationOptionPrice").FirstOrDefault().Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) / 100;
            // ProgramItems is a semicolon-separated list of "functionId,priceInHundredths" pairs,
            // for example "WKSHOP,1500;DINNER,0".
            string[] programItems = eventXml.Descendants("ProgramItems").FirstOrDefault().Value.Split(';');
            // An empty PaymentMethodId falls back to "Cash".
            string paymentMethodId = string.IsNullOrEmpty(eventXml.Descendants("PaymentMethodId").FirstOrDefault().Value) ? "Cash" : eventXml.Descendants("PaymentMethodId").FirstOrDefault().Value;
            try
            {
                CartManager cm = new CartManager(entityManager, payorPartyId);
                EventManager em = new EventManager(entityManager, eventKey);
                //Verify that registration option exists
                if (!em.Event.RegistrationOptions.Any(ro => (ro).EventFunctionId.Equals(registrationOption, StringComparison.CurrentCultureIgnoreCase)))
                {
                    // The message lists every valid option id of the event, which helps correct
                    // the XML.
                    _errorOutputs.Add(string.Format("{0} not found. Available options {1} {2}", registrationOption, string.Join(",", em.Event.RegistrationOptions.Select(r => r.EventFunctionId)), eventXml));
                    return;
                }
                // Reassigns the id with the event's own casing, because the lookup above was
                // case-insensitive but the calls below use this value.
                registrationOption = em.Event.RegistrationOptions.FirstOrDefault(ro => (ro).EventFunctionId.Equals(registrationOption, StringComparison.CurrentCultureIgnoreCase)).EventFunctionId;
                em.Register(payorPartyId, registrantPartyId);
                em.RegisterRegistrationOption(payorPartyId, registrantPartyId, registrationOption);
                // The registration option's cart price is overridden with the XML price, in the
                // cart order's currency.
                em.OverrideFunctionPriceInCart(registrationOption, payorPartyId, registrantPartyId, new MonetaryAmountData(registrationOptionPrice, cm.Cart.ComboOrder.Order.Currency));
                // One empty entry skips every program item. That happens for an empty
                // ProgramItems, which splits to a single empty string, and for a trailing ";".
                if (!programItems.Any(pi => string.IsNullOrEmpty(pi)))
                {
                    foreach (string programItem in programItems)
                    {
                        // The function id is the text before the first comma and the price is the
                        // text after it, also in hundredths. An item without a comma throws here
                        // and is caught below.
                        em.RegisterFunction(payorPartyId, registrantPartyId, programItem.Split(',')[0]);
                        em.OverrideFunctionPriceInCart(programItem.Split(',')[0]
                            , payorPartyId, registrantPartyId
                            , new MonetaryAmountData(decimal.Parse(programItem.Split(',')[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) / 100, cm.Cart.ComboOrder.Order.Currency));
                    }
                }
                // The payment covers the whole current order total, so it must be added only after
                // every function price override has been applied.
                cm.Cart.ComboOrder.Payments.Add(new RemittanceData
                {
                    PaymentMethod = new PaymentMethodData() { PaymentMethodId = paymentMethodId },
                    Amount = new MonetaryAmountData(cm.Cart.ComboOrder.Order.OrderTotal.GetValueOrDefault().Amount, cm.Cart.ComboOrder.Order.Currency)
                });
                // Submitting the cart places the order. Whether it succeeds decides what goes into
                // the session value below.
                var results = cm.SubmitCart();
                if (results.IsValid)
                {
                    CartData cart = results.Entity;
                    // The session key holds the new order number on success.
                    Session["Beltalia.WebToolz.EventOrderId"] = (cart.ComboOrder.Order.OrderNumber);
                }
                else
                {
                    // The same session key holds the validation summary on failure, so readers of
                    // the key cannot tell the two cases apart by the key alone.
                    Session["Beltalia.WebToolz.EventOrderId"] = (results.ValidationResults.Summary);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the cart or event calls is recorded as a message and does not
                // propagate to the caller.
                _errorOutputs.Add(ex.Message);
            }
        }

        /// <summary>
        /// When staff are working on behalf of another contact, clears that selection and reloads
        /// the current page.
        /// </summary>
        void ResetOnBehalfOfContact()
        {
            // Nothing happens when the logged-in user and the selected contact are the same.
            if (SecurityHelper.GetLoggedInUser() != SecurityHelper.GetSelectedImisId())
            {
                SecurityHelper.ClearOnBehalfOfUser();

                // The current query string is captured so that the reload keeps the same
                // parameters.
                NameValueCollection query = System.Web.HttpUtility.ParseQueryString(System.Web.HttpContext.Current.Request.Url.Query);

                // The page is notified of the change only when it derives from DisplayPageBase;
                // other pages skip the notification and still redirect.
                if (this.Page is DisplayPageBase)
                {
                    (this.Page as DisplayPageBase).HandleOnBehalfOfChanged(this, new OnBehalfOfChangedEventArgs(query));
                }

                // Redirecting with true ends the current response, so no code after this call
                // runs. An empty query leaves a trailing "?" on the URL.
                this.Page.Response.Redirect(System.Web.HttpContext.Current.Request.Url.AbsolutePath + "?" + query, true);
            }
        }

    }//end class FlexibleFormzDisplay
}//end namespace Drarator.FlexibleFormz
