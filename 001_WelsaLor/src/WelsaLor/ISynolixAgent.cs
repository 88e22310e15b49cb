using System.Collections.Generic;
using System.ServiceModel;

namespace WelsaLor
{
    /// <summary>
    /// The agent's service for the UI (SynolixUI): one session per UI, which leaves its callback
    /// channel with InitiateConnection.
    /// </summary>
    [ServiceContract(Name = "ISynolixAgent", ConfigurationName = "ISynolixAgent", Namespace = "http://pellaren.com/synolix/1.0/",
        SessionMode = SessionMode.Required, CallbackContract = typeof(ISynolixCallBacks))]
    public interface ISynolixAgent
    {
        [OperationContract]
        string GetTokenFromSynolix();

        [OperationContract]
        string GetTestTokenFromSynolix();

        [OperationContract(IsOneWay = true)]
        void Ping();

        [OperationContract(IsOneWay = true)]
        void InitiateConnection(bool x);

        [OperationContract(IsOneWay = true)]
        void ResetDevice(int laneID);

        [OperationContract]
        KeyValuePair<string, string>[] GetConfig();

        [OperationContract(IsOneWay = true)]
        void UseDCC(bool useDCC);

        [OperationContract(IsOneWay = true)]
        void BatchIgnoreDCC();

        [OperationContract(IsOneWay = true)]
        void HonorDCC();

        [OperationContract(IsOneWay = true)]
        void ForceRBAFileWrite();
    }

    /// <summary>
    /// What the agent tells the UI; the actions are named under the ISynolixAgent contract.
    /// </summary>
    public interface ISynolixCallBacks
    {
        [OperationContract(IsOneWay = true)]
        void UpdateDeviceState(DeviceState state);

        [OperationContract(IsOneWay = true)]
        void WriteLogEntry(LogLevel level, string log);

        [OperationContract(IsOneWay = true)]
        void UpdateSignature(object blob);

        [OperationContract(IsOneWay = true)]
        void DisplayDCC(string[] whatever);

        [OperationContract(IsOneWay = true)]
        void DisplayFileWriteProgress(int total, int written);
    }
}
