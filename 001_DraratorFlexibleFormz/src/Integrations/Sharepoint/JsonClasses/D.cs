using System;

namespace Drarator.FlexibleFormz.Integrations.Sharepoint.JsonClasses
{
    /// <summary>
    /// The SP.File that a verbose OData upload returns inside "d".
    /// </summary>
    public class D
    {
        public string UniqueId { get; set; }
        public DateTime TimeCreated { get; set; }
        public DateTime TimeLastModified { get; set; }
    }
}
