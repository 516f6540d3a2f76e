// Stand-in for the host program's core data contracts (namespace Asi.Soa.Core.DataContracts).
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;

namespace Asi.Soa.Core.DataContracts
{
    public class CurrencyData
    {
        public string CurrencyCode { get; set; }
    }

    public struct MonetaryAmountData
    {
        public MonetaryAmountData(decimal amount, CurrencyData currency) { Amount = amount; Currency = currency; }
        public decimal Amount { get; set; }
        public CurrencyData Currency { get; set; }
    }

    public struct QuantityData
    {
        public QuantityData(decimal amount) { Amount = amount; }
        public decimal Amount { get; set; }
    }

    public enum OperationData { Equal }

    public class CriteriaData
    {
        /// <summary>
        /// The operation argument is dropped and no Operation property is kept, so Find only ever
        /// tests case-insensitive equality; the host's criteria keep their operation (OperationData
        /// has only Equal here).
        /// </summary>
        public CriteriaData(string propertyName, OperationData operation, params string[] values)
        {
            PropertyName = propertyName;
            Values = values;
        }

        public string PropertyName { get; }
        public string[] Values { get; }

        public static CriteriaData Equal(string propertyName, string value) => new CriteriaData(propertyName, OperationData.Equal, value);
    }

    public class CriteriaDataCollection : Collection<CriteriaData> { }

    public enum SortOrderData { Ascending }

    public class SortFieldData
    {
        public string PropertyName { get; set; }
        public SortOrderData SortOrder { get; set; }
    }

    public class SortFieldDataCollection : Collection<SortFieldData> { }

    /// <summary>A find on one entity type ("Party", "Cart", ...): its criteria must all hold.</summary>
    public class QueryData
    {
        public QueryData(string entityTypeName) { EntityTypeName = entityTypeName; }

        public string EntityTypeName { get; }
        public CriteriaDataCollection Criteria { get; set; } = new CriteriaDataCollection();
        public SortFieldDataCollection SortFields { get; set; } = new SortFieldDataCollection();

        public QueryData AddCriteria(CriteriaData criteria)
        {
            Criteria.Add(criteria);
            return this;
        }
    }

    public class FindResultsData
    {
        public IList Result { get; set; }
    }

    public class ValidationResultData
    {
        public ValidationResultData(string message) { Message = message; }
        public string Message { get; }
        public override string ToString() => Message;
    }

    public class ValidationResultsData
    {
        public Collection<ValidationResultData> Errors { get; } = new Collection<ValidationResultData>();
        public Collection<ValidationResultData> Warnings { get; } = new Collection<ValidationResultData>();
        public bool HasErrors => Errors.Count > 0;
        public bool HasWarnings => Warnings.Count > 0;
        public string Summary => string.Join(Environment.NewLine, Errors.Concat(Warnings).Select(r => r.Message));
        public override string ToString() => Summary;
    }

    public class ValidateResultsData
    {
        public object Entity { get; set; }
        public ValidationResultsData ValidationResults { get; } = new ValidationResultsData();
        public bool IsValid => !ValidationResults.HasErrors;
    }

    public class ValidateResultsData<T> : ValidateResultsData
    {
        public new T Entity { get => (T)base.Entity; set => base.Entity = value; }
    }

    public class AlternateIdData
    {
        public AlternateIdData(string idType, string id) { IdType = idType; Id = id; }
        public string IdType { get; set; }
        public string Id { get; set; }
        public string AlternateIdId { set => Id = value; }
    }

    public class AlternateIdDataCollection : Collection<AlternateIdData> { }

    public class GenericPropertyData
    {
        public GenericPropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class GenericPropertyDataCollection : Collection<GenericPropertyData>
    {
        public void Add(string name, object value) => Add(new GenericPropertyData(name, value));
    }
}
