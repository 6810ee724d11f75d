namespace ZenreBex.EPRDVSServiceProxy {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="EPRDVSServiceProxy.IEPRDVSService")]
    public interface IEPRDVSService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IEPRDVSService/ExecuteCommand", ReplyAction="http://tempuri.org/IEPRDVSService/ExecuteCommandResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ZenreBex.EPRDVSServiceProxy.ServiceFault), Action="http://tempuri.org/IEPRDVSService/ExecuteCommandServiceFaultFault", Name="ServiceFault", Namespace="http://schemas.datacontract.org/2004/07/EPRDVS")]
        ZenreBex.EPRDVSServiceProxy.WSResult ExecuteCommand(ZenreBex.EPRDVSServiceProxy.WSCommand command);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IEPRDVSService/ExecuteCommand", ReplyAction="http://tempuri.org/IEPRDVSService/ExecuteCommandResponse")]
        System.Threading.Tasks.Task<ZenreBex.EPRDVSServiceProxy.WSResult> ExecuteCommandAsync(ZenreBex.EPRDVSServiceProxy.WSCommand command);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WSParamType", Namespace="http://schemas.datacontract.org/2004/07/GARVIRIO.WebService")]
    public enum WSParamType {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Integer = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Float = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Date = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Time = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DateTime = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Text = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Xml = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Xsd = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Html = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ByteStream = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JSON = 10,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WSResultStateType", Namespace="http://schemas.datacontract.org/2004/07/GARVIRIO.WebService")]
    public enum WSResultStateType {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OK = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Warning = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Service_Error = 3,
    }
}

namespace ZenreBex.EPRDVSServiceProxy {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class EPRDVSServiceClient : System.ServiceModel.ClientBase<ZenreBex.EPRDVSServiceProxy.IEPRDVSService>, ZenreBex.EPRDVSServiceProxy.IEPRDVSService {
        
        public EPRDVSServiceClient() {
        }
        
        public ZenreBex.EPRDVSServiceProxy.WSResult ExecuteCommand(ZenreBex.EPRDVSServiceProxy.WSCommand command) {
            return base.Channel.ExecuteCommand(command);
        }
        
        public System.Threading.Tasks.Task<ZenreBex.EPRDVSServiceProxy.WSResult> ExecuteCommandAsync(ZenreBex.EPRDVSServiceProxy.WSCommand command) {
            return base.Channel.ExecuteCommandAsync(command);
        }
    }
}

namespace ZenreBex.EPRDVSServiceProxy {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WSCommand", Namespace="http://schemas.datacontract.org/2004/07/GARVIRIO.WebService")]
    public partial class WSCommand {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Command { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MandantenLizenz { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MandantenNr { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ZenreBex.EPRDVSServiceProxy.WSParam[] Params { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WSParam", Namespace="http://schemas.datacontract.org/2004/07/GARVIRIO.WebService")]
    public partial class WSParam {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ZenreBex.EPRDVSServiceProxy.WSParamType Type { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Value { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WSResult", Namespace="http://schemas.datacontract.org/2004/07/GARVIRIO.WebService")]
    public partial class WSResult {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ZenreBex.EPRDVSServiceProxy.WSParam[] Params { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ZenreBex.EPRDVSServiceProxy.WSResultStateType State { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServiceFault", Namespace="http://schemas.datacontract.org/2004/07/EPRDVS")]
    public partial class ServiceFault {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message { get; set; }
    }
}
