using UnityEngine;

/// <summary>
/// The verify request body that VerifyInvoice serializes to JSON and signs. The store receipt and
/// the account data are kept as JSON text and written back as nested objects.
/// </summary>
public class VerifyRequestData : IConfigSerializable<VerifyRequestData> {


    public string receipt;
    public string account_data;                //'null'

    //-------------------|common data
    public string platform;                    //'android'
    public string store;                       //'google_play'
    public int account_id;
    public string application;                 //'runes_client'
    public bool is_test;                       //'false'

    public VerifyRequestData() {
    }

    public VerifyRequestData Deserialize(Config configSource) {
        if (configSource == null)
            return this;

        // Nested objects are read back as JSON text, which mirrors how Serialize writes them with
        // Config.Create.
        receipt = configSource.GetParameterAsConfig("receipt").ToJson();
        account_data = configSource.GetParameterAsConfig("account_data").ToJson();
        platform = configSource.GetParameterAsString("platform");
        store = configSource.GetParameterAsString("store");
        account_id = configSource.GetParameterAsInt("account_id");
        application = configSource.GetParameterAsString("application");
        // A missing "is_test" reads as false.
        is_test = configSource.GetParameterAsBool("is_test", false);

        return this;
    }
    public Config Serialize(Config configTarget = null) {
        if (configTarget == null)
            configTarget = new Config();

        // A null or empty receipt is sent as the empty object "{}". Any other text is handed to
        // Config.Create as JSON, so it has to be valid JSON.
        configTarget.SetParameterAsConfig("receipt", Config.Create(string.IsNullOrEmpty(receipt) ? "{}" : receipt, false));
        configTarget.SetParameterAsConfig("account_data", Config.Create(string.IsNullOrEmpty(account_data) ? "{}" : account_data, false));
        configTarget.SetParameterAsString("platform", platform);
        configTarget.SetParameterAsString("store", store);
        configTarget.SetParameterAsInt("account_id", account_id);
        configTarget.SetParameterAsString("application", application);
        configTarget.SetParameterAsBool("is_test", is_test);

        return configTarget;
    }
}
