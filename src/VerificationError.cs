/*
 * A data holder for one entry of a verifier response's "errors" list, which VerificationService
 * reads through GetParameterAsList.
 */
using UnityEngine;

public class VerificationError  : IConfigSerializable<VerificationError> {
    public string code;
    public string message;
    public string data;

    public VerificationError() {
    }

    public VerificationError Deserialize(Config configSource) {
        if (configSource == null)
            return this;

        code = configSource.GetParameterAsString("code");
        message = configSource.GetParameterAsString("message");
        // Keeps the nested "data" object as JSON text, which VerifyInvoice parses again into
        // VerifyErrorData. Serialize writes "{}" when the text is null or empty.
        data = configSource.GetParameterAsConfig("data").ToJson();

        return this;
    }
    public Config Serialize(Config configTarget = null) {
        if (configTarget == null)
            configTarget = new Config();

        configTarget.SetParameterAsString("code", code);
        configTarget.SetParameterAsString("message", message);
        configTarget.SetParameterAsConfig("data", Config.Create(string.IsNullOrEmpty(data) ? "{}" : data, false));

        return configTarget;
    }
}
