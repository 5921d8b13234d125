// The client of the remote configuration server's web service, in the form that a service reference generates
namespace K2Config.RemoteConfig
{
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    public partial class GetTokenRequest
    {
        /// <summary>
        /// With IsWrapped false the message adds no wrapper of its own. This member becomes the
        /// GetToken element, in that namespace, directly inside the SOAP Body, and the body class's
        /// fields become its children.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "GetToken", Namespace = "http://www.belmevia.it/M4GOConfigurations/", Order = 0)]
        public GetTokenRequestBody Body;
    }

    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.belmevia.it/M4GOConfigurations/")]
    public partial class GetTokenRequestBody
    {
        /// <summary>
        /// EmitDefaultValue false leaves the Request element out when it is null, instead of
        /// sending it as nil.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public string Request;
    }

    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    public partial class GetTokenResponse
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "GetTokenResponse", Namespace = "http://www.belmevia.it/M4GOConfigurations/", Order = 0)]
        public GetTokenResponseBody Body;
    }

    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.belmevia.it/M4GOConfigurations/")]
    public partial class GetTokenResponseBody
    {
        /// <summary>
        /// The XML inside the GetTokenResult element is handed back as one XElement, which
        /// GetToken(string) returns as it is.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement GetTokenResult;
    }

    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    public partial class GetConfigurationRequest
    {
    }

    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    public partial class GetConfigurationResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    public partial class UpdateConfigurationRequest
    {
    }

    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    public partial class UpdateConfigurationResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    public partial class VerifyConfigurationRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "VerifyConfiguration", Namespace = "http://www.belmevia.it/M4GOConfigurations/", Order = 0)]
        public VerifyConfigurationRequestBody Body;
    }

    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.belmevia.it/M4GOConfigurations/")]
    public partial class VerifyConfigurationRequestBody
    {
        /// <summary>
        /// Order 0 and 1 make the body carry Request before Token inside the VerifyConfiguration
        /// element.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public string Request;
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 1)]
        public string Token;
    }

    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    public partial class VerifyConfigurationResponse
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "VerifyConfigurationResponse", Namespace = "http://www.belmevia.it/M4GOConfigurations/", Order = 0)]
        public VerifyConfigurationResponseBody Body;
    }

    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.belmevia.it/M4GOConfigurations/")]
    public partial class VerifyConfigurationResponseBody
    {
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement VerifyConfigurationResult;
    }

    public partial class RemoteConfigSoapClient : System.ServiceModel.ClientBase<RemoteConfigSoap>, RemoteConfigSoap
    {
        /// <summary>
        /// The binding and the address both come from the caller, so no endpoint is looked up in
        /// the config file.
        /// </summary>
        public RemoteConfigSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Explicit interface members can be called only through a RemoteConfigSoap reference. The
        /// public wrappers below cast this to reach them, and each one forwards the message to the
        /// WCF channel that ClientBase provides.
        /// </summary>
        GetTokenResponse RemoteConfigSoap.GetToken(GetTokenRequest request)
        {
            return base.Channel.GetToken(request);
        }

        System.Threading.Tasks.Task<GetTokenResponse> RemoteConfigSoap.GetTokenAsync(GetTokenRequest request)
        {
            return base.Channel.GetTokenAsync(request);
        }

        /// <summary>
        /// Wraps the single string in request and body objects and returns only the result element.
        /// A null Request is sent as a GetToken element with no children.
        /// </summary>
        public System.Xml.Linq.XElement GetToken(string Request)
        {
            GetTokenRequest inValue = new GetTokenRequest();
            inValue.Body = new GetTokenRequestBody();
            inValue.Body.Request = Request;
            return ((RemoteConfigSoap)(this)).GetToken(inValue).Body.GetTokenResult;
        }

        /// <summary>
        /// Unlike GetToken(string), the task yields the whole response message; the token element
        /// is at Result.Body.GetTokenResult.
        /// </summary>
        public System.Threading.Tasks.Task<GetTokenResponse> GetTokenAsync(string Request)
        {
            GetTokenRequest inValue = new GetTokenRequest();
            inValue.Body = new GetTokenRequestBody();
            inValue.Body.Request = Request;
            return ((RemoteConfigSoap)(this)).GetTokenAsync(inValue);
        }

        /// <summary>
        /// These operations take and return the message classes as they are. With no public member
        /// of the same name taking plain arguments, they are reachable only through a
        /// RemoteConfigSoap reference.
        /// </summary>
        GetConfigurationResponse RemoteConfigSoap.GetConfiguration(GetConfigurationRequest request)
        {
            return base.Channel.GetConfiguration(request);
        }

        System.Threading.Tasks.Task<GetConfigurationResponse> RemoteConfigSoap.GetConfigurationAsync(GetConfigurationRequest request)
        {
            return base.Channel.GetConfigurationAsync(request);
        }

        UpdateConfigurationResponse RemoteConfigSoap.UpdateConfiguration(UpdateConfigurationRequest request)
        {
            return base.Channel.UpdateConfiguration(request);
        }

        System.Threading.Tasks.Task<UpdateConfigurationResponse> RemoteConfigSoap.UpdateConfigurationAsync(UpdateConfigurationRequest request)
        {
            return base.Channel.UpdateConfigurationAsync(request);
        }

        VerifyConfigurationResponse RemoteConfigSoap.VerifyConfiguration(VerifyConfigurationRequest request)
        {
            return base.Channel.VerifyConfiguration(request);
        }

        System.Threading.Tasks.Task<VerifyConfigurationResponse> RemoteConfigSoap.VerifyConfigurationAsync(VerifyConfigurationRequest request)
        {
            return base.Channel.VerifyConfigurationAsync(request);
        }

        /// <summary>
        /// Sends Request and Token in one VerifyConfiguration element, in that order, and returns
        /// the result element for the caller to read.
        /// </summary>
        public System.Xml.Linq.XElement VerifyConfiguration(string Request, string Token)
        {
            VerifyConfigurationRequest inValue = new VerifyConfigurationRequest();
            inValue.Body = new VerifyConfigurationRequestBody();
            inValue.Body.Request = Request;
            inValue.Body.Token = Token;
            return ((RemoteConfigSoap)(this)).VerifyConfiguration(inValue).Body.VerifyConfigurationResult;
        }

        /// <summary>
        /// Builds the same message as VerifyConfiguration, but the task yields the whole response;
        /// the element is at Result.Body.VerifyConfigurationResult.
        /// </summary>
        public System.Threading.Tasks.Task<VerifyConfigurationResponse> VerifyConfigurationAsync(string Request, string Token)
        {
            VerifyConfigurationRequest inValue = new VerifyConfigurationRequest();
            inValue.Body = new VerifyConfigurationRequestBody();
            inValue.Body.Request = Request;
            inValue.Body.Token = Token;
            return ((RemoteConfigSoap)(this)).VerifyConfigurationAsync(inValue);
        }
    }
}
