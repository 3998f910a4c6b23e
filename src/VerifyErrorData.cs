/*
 * The error part of a verify response, built by VerifyInvoice from the "data" of the first entry
 * in its errors list. It holds an invoice id and a nested ErroData, read and written through the
 * same Config calls as the other verifier types.
 */
using UnityEngine;

public class VerifyErrorData : IConfigSerializable<VerifyErrorData> {
    public long invoice_id;
    /// <summary>
    /// Created with the object, so Deserialize and Serialize can use it without a null check.
    /// </summary>
    public ErroData error = new ErroData();

    public VerifyErrorData() {
    }

    public VerifyErrorData Deserialize(Config configSource) {
        if (configSource == null)
            return this;

        string invoiceIdString = configSource.GetParameterAsString("invoice_id");
        // A missing or empty id gives -1. Any other text must parse as a long, or long.Parse
        // throws.
        invoice_id = string.IsNullOrEmpty(invoiceIdString) ? -1 : long.Parse(invoiceIdString);
        error.Deserialize(configSource.GetParameterAsConfig("error"));

        return this;
    }
    public Config Serialize(Config configTarget = null) {
        if (configTarget == null)
            configTarget = new Config();

        // Written as a string, so -1 is written as "-1" and parses back to -1 in Deserialize.
        configTarget.SetParameterAsString("invoice_id", invoice_id.ToString());
        configTarget.SetParameterAsConfig("error", error.Serialize());

        return configTarget;
    }

    public class ErroData : IConfigSerializable<ErroData> {
        public string code;
        public string description;
        public string data;

        public ErroData() {
        }

        public ErroData Deserialize(Config configSource) {
            if (configSource == null)
                return this;

            code = configSource.GetParameterAsString("code");
            description = configSource.GetParameterAsString("description");
            // The nested "data" object is stored as JSON text; Serialize writes "{}" when it is
            // null or empty.
            data = configSource.GetParameterAsConfig("data").ToJson();

            return this;
        }
        public Config Serialize(Config configTarget = null) {
            if (configTarget == null)
                configTarget = new Config();

            configTarget.SetParameterAsString("code", code);
            configTarget.SetParameterAsString("description", description);
            configTarget.SetParameterAsConfig("data", Config.Create(string.IsNullOrEmpty(data) ? "{}" : data, false));

            return configTarget;
        }
    }
}
