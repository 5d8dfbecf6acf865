using System.CodeDom.Compiler;
using System.ServiceModel;

namespace SupportLib.DemoService
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "DemoService.DemoServiceSoap")]
    public interface DemoServiceSoap
    {
        [XmlSerializerFormat(SupportFaults = true)]
        [OperationContract(Action = "http://tempuri.org/RegisterUser", ReplyAction = "*")]
        string RegisterUser(string email, string locale, string hash);

        [OperationContract(Action = "http://tempuri.org/RegisterUserExt", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string RegisterUserExt(string email, string locale, string hash);

        [OperationContract(Action = "http://tempuri.org/PutUsage", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string PutUsage(string email, string password, string authSeed);

        [XmlSerializerFormat(SupportFaults = true)]
        [OperationContract(Action = "http://tempuri.org/GetCaptcha", ReplyAction = "*")]
        string GetCaptcha(int width, int height, long time, string authSeed);

        [OperationContract(Action = "http://tempuri.org/PassCaptcha", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        bool PassCaptcha(string guid, string loc, long time, string authSeed);
    }
}
