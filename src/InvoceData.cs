/// <summary>
/// Carries an invoice id through Config as a string; Serialize writes it with ToString and
/// Deserialize parses it back into a long.
/// </summary>
public class InvoceData : IConfigSerializable<InvoceData> {
    public long invoice_id;

    public InvoceData() {
    }

    public InvoceData Deserialize(Config configSource) {
        if (configSource == null)
            return this;

        string invoiceIdString = configSource.GetParameterAsString("invoice_id");
        // A missing, null or empty id reads as -1.
        invoice_id = string.IsNullOrEmpty(invoiceIdString) ? -1 : long.Parse(invoiceIdString);

        return this;
    }
    public Config Serialize(Config configTarget = null) {
        if (configTarget == null)
            configTarget = new Config();

        configTarget.SetParameterAsString("invoice_id", invoice_id.ToString());

        return configTarget;
    }
}
