namespace K2Config.RemoteConfig
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://www.belmevia.it/M4GOConfigurations/", ConfigurationName = "RemoteConfig.RemoteConfigSoap")]
    public interface RemoteConfigSoap
    {
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.belmevia.it/M4GOConfigurations/GetToken", ReplyAction = "*")]
        GetTokenResponse GetToken(RemoteConfig.GetTokenRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://www.belmevia.it/M4GOConfigurations/GetToken", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetTokenResponse> GetTokenAsync(RemoteConfig.GetTokenRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://www.belmevia.it/M4GOConfigurations/GetConfiguration", ReplyAction = "*")]
        GetConfigurationResponse GetConfiguration(RemoteConfig.GetConfigurationRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://www.belmevia.it/M4GOConfigurations/GetConfiguration", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetConfigurationResponse> GetConfigurationAsync(RemoteConfig.GetConfigurationRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://www.belmevia.it/M4GOConfigurations/UpdateConfiguration", ReplyAction = "*")]
        UpdateConfigurationResponse UpdateConfiguration(RemoteConfig.UpdateConfigurationRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://www.belmevia.it/M4GOConfigurations/UpdateConfiguration", ReplyAction = "*")]
        System.Threading.Tasks.Task<UpdateConfigurationResponse> UpdateConfigurationAsync(RemoteConfig.UpdateConfigurationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.belmevia.it/M4GOConfigurations/VerifyConfiguration", ReplyAction = "*")]
        VerifyConfigurationResponse VerifyConfiguration(RemoteConfig.VerifyConfigurationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.belmevia.it/M4GOConfigurations/VerifyConfiguration", ReplyAction = "*")]
        System.Threading.Tasks.Task<VerifyConfigurationResponse> VerifyConfigurationAsync(RemoteConfig.VerifyConfigurationRequest request);
    }
}
