/*
 * The success payload of a verify response, which holds only the invoice read from "data.invoice".
 */
using UnityEngine;

public class VerifyResponseData : IConfigSerializable<VerifyResponseData> {
    /// <summary>
    /// Created with the object, so a null source still leaves a usable invoice.
    /// </summary>
    public InvoceData invoice = new InvoceData();

    public VerifyResponseData() {
    }

    public VerifyResponseData Deserialize(Config configSource) {
        if (configSource == null)
            return this;

        invoice.Deserialize(configSource.GetParameterAsConfig("invoice"));

        return this;
    }
    public Config Serialize(Config configTarget = null) {
        if (configTarget == null)
            configTarget = new Config();

        configTarget.SetParameterAsConfig("invoice", invoice.Serialize());

        return configTarget;
    }
}
