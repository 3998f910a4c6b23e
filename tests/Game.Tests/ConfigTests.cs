/*
 * Checks how Config reads JSON: nested parameters going into VerifyErrorData and back, defaults
 * for absent or null parameters, and how text that is not JSON is handled.
 */
using Xunit;

public class ConfigTests
{
	[Fact]
	public void VerifyErrorDataReadsNestedParametersAndWritesThemBack()
	{
		Config source = Config.Create("{\"invoice_id\":\"42\",\"error\":{\"code\":\"no_invoice_found\",\"description\":\"gone\",\"data\":{\"a\":1}}}");

		VerifyErrorData data = new VerifyErrorData().Deserialize(source);

		Assert.Equal(42, data.invoice_id);
		Assert.Equal("no_invoice_found", data.error.code);
		// The nested "data" object is read back as its own JSON text.
		Assert.Equal("{\"a\":1}", data.error.data);
		// Serializing again gives the same JSON as the source text.
		Assert.Equal(source.ToJson(), data.Serialize().ToJson());
	}

	[Fact]
	public void MissingParametersReadAsDefaults()
	{
		Config config = Config.Create("{\"n\":null}");

		// The config has no invoice_id, so InvoceData reads -1.
		Assert.Equal(-1, new InvoceData().Deserialize(config).invoice_id);
		Assert.Equal(0, config.GetParameterAsInt("n"));
		Assert.Null(config.GetParameterAsString("absent"));
		Assert.True(config.GetParameterAsBool("absent", true));
		Assert.Equal("{}", config.GetParameterAsConfig("absent").ToJson());
	}

	[Fact]
	public void TextThatIsNotJsonThrowsUnlessAskedNotTo()
	{
		// The second argument of false makes bad text come back as an empty config instead of
		// throwing.
		Assert.Equal("{}", Config.Create("not json", false).ToJson());
		Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => Config.Create("not json"));
	}
}
