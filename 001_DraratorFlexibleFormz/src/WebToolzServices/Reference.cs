#pragma warning disable 1591

namespace Drarator.FlexibleFormz.WebToolzServices {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class ZenKeyValuePair {
        
        private string keyField;
        
        private string valueField;
        
        /// <remarks/>
        public string Key {
            get {
                return this.keyField;
            }
            set {
                this.keyField = value;
            }
        }
        
        /// <remarks/>
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://webtoolz.example/")]
    public partial class SqlStatementResult {
        
        public string Sql;
        
        public string ErrorMessage;
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://webtoolz.example/")]
    public partial class IqaResultValuePair {
        
        public ZenKeyValuePair[] ValuePairs;
        
        public string ErrorMessage;
    }
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://webtoolz.example/")]
    public partial class IqaResultDataTable {
        
        public System.Data.DataTable Data;
        
        public string ErrorMessage;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://webtoolz.example/", ConfigurationName="WebToolzServices.ServicesSoap")]
    public interface ServicesSoap {
        
        // CODEGEN: Generating message contract since element name LoggedInUserId is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="http://webtoolz.example/GetSqlStatement", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementResponse GetSqlStatement(Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementRequest request);
        
        // CODEGEN: Generating message contract since element name LoggedInUserId is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="http://webtoolz.example/GetSqlStatement", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        System.Threading.Tasks.Task<Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementResponse> GetSqlStatementAsync(Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementRequest request);
        
        // CODEGEN: Generating message contract since element name LoggedInUserId is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="http://webtoolz.example/ValuePairsFromIqaQuery", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryResponse ValuePairsFromIqaQuery(Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryRequest request);
        
        // CODEGEN: Generating message contract since element name LoggedInUserId is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="http://webtoolz.example/ValuePairsFromIqaQuery", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        System.Threading.Tasks.Task<Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryResponse> ValuePairsFromIqaQueryAsync(Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryRequest request);
        
        // CODEGEN: Generating message contract since element name LoggedInUserId is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="http://webtoolz.example/DataTableFromIqaQuery", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryResponse DataTableFromIqaQuery(Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryRequest request);
        
        // CODEGEN: Generating message contract since element name LoggedInUserId is not marked nillable
        [System.ServiceModel.OperationContractAttribute(Action="http://webtoolz.example/DataTableFromIqaQuery", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        System.Threading.Tasks.Task<Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryResponse> DataTableFromIqaQueryAsync(Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryRequest request);
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSqlStatement", WrapperNamespace="http://webtoolz.example/", IsWrapped=true)]
    public partial class GetSqlStatementRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=0)]
        public string IqaQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=1)]
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=2)]
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=3)]
        public string Secret;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=4)]
        public string LoggedInUserId;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=5)]
        public string OboUserId;
        
        public GetSqlStatementRequest() {
        }
        
        public GetSqlStatementRequest(string IqaQuery, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary, string Secret, string LoggedInUserId, string OboUserId) {
            this.IqaQuery = IqaQuery;
            this.QueryString = QueryString;
            this.ControlsValueDictionary = ControlsValueDictionary;
            this.Secret = Secret;
            this.LoggedInUserId = LoggedInUserId;
            this.OboUserId = OboUserId;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSqlStatementResponse", WrapperNamespace="http://webtoolz.example/", IsWrapped=true)]
    public partial class GetSqlStatementResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=0)]
        public Drarator.FlexibleFormz.WebToolzServices.SqlStatementResult GetSqlStatementResult;
        
        public GetSqlStatementResponse() {
        }
        
        public GetSqlStatementResponse(Drarator.FlexibleFormz.WebToolzServices.SqlStatementResult GetSqlStatementResult) {
            this.GetSqlStatementResult = GetSqlStatementResult;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ValuePairsFromIqaQuery", WrapperNamespace="http://webtoolz.example/", IsWrapped=true)]
    public partial class ValuePairsFromIqaQueryRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=0)]
        public string IqaQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=1)]
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=2)]
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=3)]
        public string Secret;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=4)]
        public string LoggedInUserId;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=5)]
        public string OboUserId;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=6)]
        public bool CountryRef;
        
        public ValuePairsFromIqaQueryRequest() {
        }
        
        public ValuePairsFromIqaQueryRequest(string IqaQuery, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary, string Secret, string LoggedInUserId, string OboUserId, bool CountryRef) {
            this.IqaQuery = IqaQuery;
            this.QueryString = QueryString;
            this.ControlsValueDictionary = ControlsValueDictionary;
            this.Secret = Secret;
            this.LoggedInUserId = LoggedInUserId;
            this.OboUserId = OboUserId;
            this.CountryRef = CountryRef;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ValuePairsFromIqaQueryResponse", WrapperNamespace="http://webtoolz.example/", IsWrapped=true)]
    public partial class ValuePairsFromIqaQueryResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=0)]
        public Drarator.FlexibleFormz.WebToolzServices.IqaResultValuePair ValuePairsFromIqaQueryResult;
        
        public ValuePairsFromIqaQueryResponse() {
        }
        
        public ValuePairsFromIqaQueryResponse(Drarator.FlexibleFormz.WebToolzServices.IqaResultValuePair ValuePairsFromIqaQueryResult) {
            this.ValuePairsFromIqaQueryResult = ValuePairsFromIqaQueryResult;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="DataTableFromIqaQuery", WrapperNamespace="http://webtoolz.example/", IsWrapped=true)]
    public partial class DataTableFromIqaQueryRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=0)]
        public string iqaQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=1)]
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=2)]
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=3)]
        public string secret;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=4)]
        public string LoggedInUserId;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=5)]
        public string OboUserId;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=6)]
        public string text;
        
        public DataTableFromIqaQueryRequest() {
        }
        
        public DataTableFromIqaQueryRequest(string iqaQuery, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary, string secret, string LoggedInUserId, string OboUserId, string text) {
            this.iqaQuery = iqaQuery;
            this.QueryString = QueryString;
            this.ControlsValueDictionary = ControlsValueDictionary;
            this.secret = secret;
            this.LoggedInUserId = LoggedInUserId;
            this.OboUserId = OboUserId;
            this.text = text;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="DataTableFromIqaQueryResponse", WrapperNamespace="http://webtoolz.example/", IsWrapped=true)]
    public partial class DataTableFromIqaQueryResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webtoolz.example/", Order=0)]
        public Drarator.FlexibleFormz.WebToolzServices.IqaResultDataTable DataTableFromIqaQueryResult;
        
        public DataTableFromIqaQueryResponse() {
        }
        
        public DataTableFromIqaQueryResponse(Drarator.FlexibleFormz.WebToolzServices.IqaResultDataTable DataTableFromIqaQueryResult) {
            this.DataTableFromIqaQueryResult = DataTableFromIqaQueryResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class ServicesSoapClient : System.ServiceModel.ClientBase<Drarator.FlexibleFormz.WebToolzServices.ServicesSoap>, Drarator.FlexibleFormz.WebToolzServices.ServicesSoap {
        
        public ServicesSoapClient() {
        }
        
        public ServicesSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ServicesSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServicesSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServicesSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementResponse Drarator.FlexibleFormz.WebToolzServices.ServicesSoap.GetSqlStatement(Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementRequest request) {
            return base.Channel.GetSqlStatement(request);
        }
        
        public Drarator.FlexibleFormz.WebToolzServices.SqlStatementResult GetSqlStatement(string IqaQuery, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary, string Secret, string LoggedInUserId, string OboUserId) {
            Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementRequest inValue = new Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementRequest();
            inValue.IqaQuery = IqaQuery;
            inValue.QueryString = QueryString;
            inValue.ControlsValueDictionary = ControlsValueDictionary;
            inValue.Secret = Secret;
            inValue.LoggedInUserId = LoggedInUserId;
            inValue.OboUserId = OboUserId;
            Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementResponse retVal = ((Drarator.FlexibleFormz.WebToolzServices.ServicesSoap)(this)).GetSqlStatement(inValue);
            return retVal.GetSqlStatementResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementResponse> Drarator.FlexibleFormz.WebToolzServices.ServicesSoap.GetSqlStatementAsync(Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementRequest request) {
            return base.Channel.GetSqlStatementAsync(request);
        }
        
        public System.Threading.Tasks.Task<Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementResponse> GetSqlStatementAsync(string IqaQuery, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary, string Secret, string LoggedInUserId, string OboUserId) {
            Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementRequest inValue = new Drarator.FlexibleFormz.WebToolzServices.GetSqlStatementRequest();
            inValue.IqaQuery = IqaQuery;
            inValue.QueryString = QueryString;
            inValue.ControlsValueDictionary = ControlsValueDictionary;
            inValue.Secret = Secret;
            inValue.LoggedInUserId = LoggedInUserId;
            inValue.OboUserId = OboUserId;
            return ((Drarator.FlexibleFormz.WebToolzServices.ServicesSoap)(this)).GetSqlStatementAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryResponse Drarator.FlexibleFormz.WebToolzServices.ServicesSoap.ValuePairsFromIqaQuery(Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryRequest request) {
            return base.Channel.ValuePairsFromIqaQuery(request);
        }
        
        public Drarator.FlexibleFormz.WebToolzServices.IqaResultValuePair ValuePairsFromIqaQuery(string IqaQuery, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary, string Secret, string LoggedInUserId, string OboUserId, bool CountryRef) {
            Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryRequest inValue = new Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryRequest();
            inValue.IqaQuery = IqaQuery;
            inValue.QueryString = QueryString;
            inValue.ControlsValueDictionary = ControlsValueDictionary;
            inValue.Secret = Secret;
            inValue.LoggedInUserId = LoggedInUserId;
            inValue.OboUserId = OboUserId;
            inValue.CountryRef = CountryRef;
            Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryResponse retVal = ((Drarator.FlexibleFormz.WebToolzServices.ServicesSoap)(this)).ValuePairsFromIqaQuery(inValue);
            return retVal.ValuePairsFromIqaQueryResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryResponse> Drarator.FlexibleFormz.WebToolzServices.ServicesSoap.ValuePairsFromIqaQueryAsync(Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryRequest request) {
            return base.Channel.ValuePairsFromIqaQueryAsync(request);
        }
        
        public System.Threading.Tasks.Task<Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryResponse> ValuePairsFromIqaQueryAsync(string IqaQuery, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary, string Secret, string LoggedInUserId, string OboUserId, bool CountryRef) {
            Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryRequest inValue = new Drarator.FlexibleFormz.WebToolzServices.ValuePairsFromIqaQueryRequest();
            inValue.IqaQuery = IqaQuery;
            inValue.QueryString = QueryString;
            inValue.ControlsValueDictionary = ControlsValueDictionary;
            inValue.Secret = Secret;
            inValue.LoggedInUserId = LoggedInUserId;
            inValue.OboUserId = OboUserId;
            inValue.CountryRef = CountryRef;
            return ((Drarator.FlexibleFormz.WebToolzServices.ServicesSoap)(this)).ValuePairsFromIqaQueryAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryResponse Drarator.FlexibleFormz.WebToolzServices.ServicesSoap.DataTableFromIqaQuery(Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryRequest request) {
            return base.Channel.DataTableFromIqaQuery(request);
        }
        
        public Drarator.FlexibleFormz.WebToolzServices.IqaResultDataTable DataTableFromIqaQuery(string iqaQuery, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary, string secret, string LoggedInUserId, string OboUserId, string text) {
            Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryRequest inValue = new Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryRequest();
            inValue.iqaQuery = iqaQuery;
            inValue.QueryString = QueryString;
            inValue.ControlsValueDictionary = ControlsValueDictionary;
            inValue.secret = secret;
            inValue.LoggedInUserId = LoggedInUserId;
            inValue.OboUserId = OboUserId;
            inValue.text = text;
            Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryResponse retVal = ((Drarator.FlexibleFormz.WebToolzServices.ServicesSoap)(this)).DataTableFromIqaQuery(inValue);
            return retVal.DataTableFromIqaQueryResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryResponse> Drarator.FlexibleFormz.WebToolzServices.ServicesSoap.DataTableFromIqaQueryAsync(Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryRequest request) {
            return base.Channel.DataTableFromIqaQueryAsync(request);
        }
        
        public System.Threading.Tasks.Task<Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryResponse> DataTableFromIqaQueryAsync(string iqaQuery, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] QueryString, Drarator.FlexibleFormz.WebToolzServices.ZenKeyValuePair[] ControlsValueDictionary, string secret, string LoggedInUserId, string OboUserId, string text) {
            Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryRequest inValue = new Drarator.FlexibleFormz.WebToolzServices.DataTableFromIqaQueryRequest();
            inValue.iqaQuery = iqaQuery;
            inValue.QueryString = QueryString;
            inValue.ControlsValueDictionary = ControlsValueDictionary;
            inValue.secret = secret;
            inValue.LoggedInUserId = LoggedInUserId;
            inValue.OboUserId = OboUserId;
            inValue.text = text;
            return ((Drarator.FlexibleFormz.WebToolzServices.ServicesSoap)(this)).DataTableFromIqaQueryAsync(inValue);
        }
    }
}

#pragma warning restore 1591
