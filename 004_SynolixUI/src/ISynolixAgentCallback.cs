namespace SynolixUI {
    using System.Runtime.Serialization;
    using System.ServiceModel;
    
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="DeviceState", Namespace="http://schemas.datacontract.org/2004/07/WelsaLor")]
    public enum DeviceState {
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Closed = 0,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        AwaitingSwipe = 1,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Finished = 2,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 3,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Approved = 4,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Declined = 5,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Processing = 6,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        AwaitingSignature = 7,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        DCCNotify = 8,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        ChipDecline = 9,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        BadRead = 10,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        TimeOut = 11,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        BadRequest = 12,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        InternalError = 13,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        OffLine = 14,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        BankErr = 15,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        UserCancel = 16,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        TokenAvailable = 17,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        TokenError = 18,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        ProcessorTimeOut = 19,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceBusy = 20,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Inaccessable = 21,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        LaneTimeout = 22,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        DCCDeclined = 23,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        NoP2PE = 24,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        RemoveCard = 25,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        NoDCC = 26,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        TestTokenAvailable = 27,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Premature = 28,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        ErrorRetry = 29,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        NoDevice = 30,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        InaccessableRetry = 31,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        OfflineApproval = 32,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        VoiceAuthRequired = 33,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        OperatorCancel = 34,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Completed = 35,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        AwaitingTip = 36,
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="LogLevel", Namespace="http://schemas.datacontract.org/2004/07/WelsaLor")]
    public enum LogLevel {
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Critical = 1,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 2,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Warning = 3,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Information = 4,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Verbose = 5,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Debug1 = 6,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Debug2 = 7,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Debug3 = 8,
        
        /// <remarks/>
        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Debug4 = 9,
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(ConfigurationName="ISynolixAgent", SessionMode=global::System.ServiceModel.SessionMode.Required, CallbackContract=typeof(ISynolixAgentCallback), Namespace="http://pellaren.com/synolix/1.0/")]
    public interface ISynolixAgent {
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://pellaren.com/synolix/1.0/ISynolixAgent/GetTokenFromSynolix", ReplyAction="http://pellaren.com/synolix/1.0/ISynolixAgent/GetTokenFromSynolixResponse")]
        string GetTokenFromSynolix();
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://pellaren.com/synolix/1.0/ISynolixAgent/GetTestTokenFromSynolix", ReplyAction="http://pellaren.com/synolix/1.0/ISynolixAgent/GetTestTokenFromSynolixResponse")]
        string GetTestTokenFromSynolix();
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/Ping")]
        void Ping();
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/InitiateConnection")]
        void InitiateConnection(bool x);
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/ResetDevice")]
        void ResetDevice(int laneID);
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://pellaren.com/synolix/1.0/ISynolixAgent/GetConfig", ReplyAction="http://pellaren.com/synolix/1.0/ISynolixAgent/GetConfigResponse")]
        System.Collections.Generic.KeyValuePair<string, string>[] GetConfig();
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/UseDCC")]
        void UseDCC([global::System.ServiceModel.MessageParameterAttribute(Name="useDCC")] bool useDCC1);
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/BatchIgnoreDCC")]
        void BatchIgnoreDCC();
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/HonorDCC")]
        void HonorDCC();
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/ForceRBAFileWrite")]
        void ForceRBAFileWrite();
    }
    
    // The callbacks are one-way, as in the agent's ISynolixCallBacks: under Mono the agent's service
    // loop takes the reply to a callback made outside a call from this window for a new request.
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface ISynolixAgentCallback {
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/UpdateDeviceState")]
        void UpdateDeviceState(global::SynolixUI.DeviceState state);
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/WriteLogEntry")]
        void WriteLogEntry(global::SynolixUI.LogLevel level, string log);
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/UpdateSignature")]
        void UpdateSignature(object blob);
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/DisplayDCC")]
        void DisplayDCC(string[] whatever);
        
        /// <remarks/>
        [global::System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/synolix/1.0/ISynolixAgent/DisplayFileWriteProgress")]
        void DisplayFileWriteProgress(int total, int written);
    }
}
