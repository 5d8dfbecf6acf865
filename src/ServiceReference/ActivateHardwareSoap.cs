using System.CodeDom.Compiler;
using System.ServiceModel;

namespace SupportLib.ServiceReference
{
    [ServiceContract(ConfigurationName = "ServiceReference.ActivateHardwareSoap")]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public interface ActivateHardwareSoap
    {
        [OperationContract(Action = "http://tempuri.org/AddHardware", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string AddHardware(string login, string pass, string saleid, string base64HardwareIdFile, string computerName, string authSeed);

        [XmlSerializerFormat(SupportFaults = true)]
        [OperationContract(Action = "http://tempuri.org/GetAnalytic", ReplyAction = "*")]
        string GetAnalytic(string productName, string locale);

        [OperationContract(Action = "http://tempuri.org/GetPurchasedProducts", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string GetPurchasedProducts(string login, string pass, string authSeed);

        [OperationContract(Action = "http://tempuri.org/KeepConnectionAlive", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string KeepConnectionAlive(string login, string pass, string authSeed);

        [XmlSerializerFormat(SupportFaults = true)]
        [OperationContract(Action = "http://tempuri.org/GetPfKey", ReplyAction = "*")]
        string GetPfKey(string login, string pass, string authSeed);

        [OperationContract(Action = "http://tempuri.org/SetHardwareActivateStatus", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string SetHardwareActivateStatus(string login, string pass, string saleid, string licid, bool status, string authSeed);

        [OperationContract(Action = "http://tempuri.org/GetHardwareID", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string GetHardwareID(string login, string password, string saleid, string base64HardwareIdFile, string authSeed);

        [OperationContract(Action = "http://tempuri.org/AddDemoSale", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string AddDemoSale(string login, string password, string locale, string authSeed);

        [XmlSerializerFormat(SupportFaults = true)]
        [OperationContract(Action = "http://tempuri.org/IsActivatedHardware", ReplyAction = "*")]
        string IsActivatedHardware(string login, string pass, string saleid, string licid, string authSeed);

        [OperationContract(Action = "http://tempuri.org/IsThisHardwareActive", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string IsThisHardwareActive(string login, string pass, string auth);

        [XmlSerializerFormat(SupportFaults = true)]
        [OperationContract(Action = "http://tempuri.org/IsUserExists", ReplyAction = "*")]
        string IsUserExists(string login, string password);

        [XmlSerializerFormat(SupportFaults = true)]
        [OperationContract(Action = "http://tempuri.org/GetSaleForUser", ReplyAction = "*")]
        string GetSaleForUser(string login, string password, string productTypeID, string locale, string version, string supportLibVersion, string authSeed);

        [OperationContract(Action = "http://tempuri.org/RemoveHardware", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string RemoveHardware(string login, string password, string saleid, string licid, string authSeed);

        [OperationContract(Action = "http://tempuri.org/DownloadLiscenseFiles", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string DownloadLiscenseFiles(string login, string pass, string saleid, string licid, string authSeed);
    }
}
