/*
 * Talks to the invoice-verification server through Unity WWW coroutines, which the caller must
 * run, for example with StartCoroutine. VerifyInvoice posts a VerifyRequestData as JSON and
 * reports the parsed data, the first error and the status through one callback. CommitInvoice
 * posts an invoice id and reports the status. Both build their query tail with GetTail and sign
 * the body in GetHeaders with the shared H_MAC. VerifyResponse recomputes the server's signature
 * with that same H_MAC and logs whether it matches. The string classes hold the status, platform
 * and store values used across these calls.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Ionic.Zlib;
using System.IO;
using BestHTTP;
using UnityEngine.Purchasing;
using Newtonsoft.Json.Linq;

/// <summary>
/// Status strings; only request_error is produced locally, and the other statuses come from the
/// server's "status" field.
/// </summary>
public static class ResponseStatus {
    public static string invoice_id_not_specified = "invoice_id_not_specified";
    public static string invoice_id_wrong_format = "invoice_id_wrong_format";
    public static string no_invoice_found = "no_invoice_found";
    public static string invoice_has_wrong_state = "invoice_has_wrong_state";
    public static string request_error = "request_error";
    public static string request_ok = "request_ok";
}

public static class PlatformType {
    public static string ios = "ios";
    public static string osx = "osx";
    public static string android = "android";
    public static string test_platform = "test_platform";
}

public static class StoreType {
    public static string amazon_app_store = "amazon_app_store";  // Amazon                 
    public static string apple_app_store = "apple_app_store"; // Apple
    public static string google_play = "google_play"; //Google

    public static string test_store = "test_store";
}

public static class VerificationService {
    public static string VERIFY_URL = "/verify?";
    public static string COMMIT_URL = "/commit?";
    public static string SERVER_URL = "http://pg1.example/runes-invoice-verificator";

    /// <summary>
    /// One keyed HMAC-SHA1 shared by request signing and response checking, so both use the same
    /// key bytes.
    /// </summary>
    public static HMAC H_MAC = new HMACSHA1(Encoding.ASCII.GetBytes("REPLACE_WITH_HMAC_KEY"));

    /// <summary>
    /// Sends a GET to the verify endpoint without the query tail or headers and only logs the reply
    /// text.
    /// </summary>
    public static IEnumerator Ping() {

        string uri = WWW.UnEscapeURL(SERVER_URL + VERIFY_URL);
        Debug.Log("URI_" + uri);

        WWW request = new WWW(uri);
        yield return request;

        Debug.Log("TEXT_" + request.text);
    }
    public static IEnumerator VerifyInvoice(Action<VerifyResponseData, VerifyErrorData, string> response, VerifyRequestData verifyRequestData) {
        //init request
        string uri = WWW.UnEscapeURL(SERVER_URL + VERIFY_URL + GetTail());
        string data = verifyRequestData.Serialize().ToJson();
        // Both the body and the signature input in GetHeaders use ASCII encoding of the same
        // string, so any character they cannot encode turns into the same "?" in both.
        byte[] bodyRaw = Encoding.ASCII.GetBytes(data);

        Dictionary<string, string> headers = GetHeaders("runes_invoice_verificator", string.Empty, data);
        string headersString = headers.Aggregate(string.Empty, (current, next) => current + ("{ " + next.Key + ", " + next.Value + " }\n"));

        Debug.Log("URI_" + uri);
        Debug.Log("HEADERS_" + headersString);
        Debug.Log("DATA_" + data);

        //send request
        WWW request = new WWW(uri, bodyRaw, headers);
        yield return request;

        Debug.Log("TEXT_" + request.text);

        //handle response
        if (!string.IsNullOrEmpty(request.error)) {
            // On a transport error the callback receives only the status and never sees the
            // response text.
            response(null, null, ResponseStatus.request_error);
        } else {
            Config configResponse = Config.Create(request.text, false);

            Debug.Log("DATA_" + configResponse.GetParameterAsConfig("data").ToJson());

            VerifyResponseData responseData = new VerifyResponseData().Deserialize(configResponse.GetParameterAsConfig("data"));

            VerifyErrorData error = null;

            List<VerificationError> errorList = configResponse.GetParameterAsList<VerificationError>("errors");
            if (errorList.Count > 0) {
                // Only the first error's data becomes the VerifyErrorData; the messages of all
                // errors are only logged.
                error = new VerifyErrorData().Deserialize(Config.Create(errorList[0].data, false));
                errorList.ForEach(i => Debug.Log("ERROR_" + i.message));
            }

            response(responseData, error, configResponse.GetParameterAsString("status"));
        }

        // Runs after the callback on both branches and only logs its verdict, so the callback's
        // result does not depend on it.
        VerifyResponse(request.responseHeaders, request.text, headers["MGS-Signature"]);
    }

    public static IEnumerator CommitInvoice(Action<string> response, int invoiceIdd) {
        //init request
        string uri = WWW.UnEscapeURL(SERVER_URL + COMMIT_URL + GetTail());
        // The body is the JSON object {"invoice_id": n}, signed in the same way as in
        // VerifyInvoice.
        Config commitRequestConfig = new Config(new Hashtable() { { "invoice_id", invoiceIdd } });
        string data = commitRequestConfig.ToJson();
        byte[] bodyRaw = Encoding.ASCII.GetBytes(data);

        Dictionary<string, string> headers = GetHeaders("runes_invoice_verificator", string.Empty, data);
        string headersString = headers.Aggregate(string.Empty, (current, next) => current + ("{ " + next.Key + ", " + next.Value + " }\n"));

        Debug.Log("URI_" + uri);
        Debug.Log("HEADERS_" + headersString);
        Debug.Log("DATA_" + data);

        //send request
        WWW request = new WWW(uri, bodyRaw, headers);
        yield return request;

        //handle response
        if (!string.IsNullOrEmpty(request.error)) {
            response(ResponseStatus.request_error);
        } else {
            Config text = Config.Create(request.text, false);

            Debug.Log("DATA_" + text.GetParameterAsConfig("data").ToJson());

            List<VerificationError> errorList = text.GetParameterAsList<VerificationError>("errors");
            if (errorList.Count > 0)
                errorList.ForEach(i => Debug.Log("ERROR_" + i.message));

            response(text.GetParameterAsString("status"));
        }
    }

    //create tail
    private static string GetTail() {
        // An example tail is
        // "api_version=0.1&client_version=Device.Metal-0.3.4-234235432&language=ru". These query
        // values are the same ones GetHeaders signs.
        string request_tail = "api_version=0.1&client_version=" + GetClientVersion() + "&language=ru";
        return request_tail;
    }

    /// <summary>
    /// Sorting by key fixes the order as api_version, client_version, language, so the signed text
    /// is "api_version0.1client_version…languageru". The signature input is group + sid + that text
    /// + body; both callers pass an empty sid. Only the signature and the group are returned as
    /// headers, because the three parameters travel in the query tail.
    /// </summary>
    private static Dictionary<string, string> GetHeaders(string group, string sid, string data) {
        Dictionary<string, string> headers = new Dictionary<string, string>() { { "api_version", "0.1" }, { "client_version", GetClientVersion() }, { "language", "ru" } };
        headers = headers.OrderBy(i => i.Key).ToDictionary(x => x.Key, x => x.Value);

        string headersString = headers.Aggregate(string.Empty, (current, next) => current + (next.Key + next.Value));
        string signature = group + sid + headersString + data;

        //calculate msg sign
        byte[] signatureBytes = Encoding.ASCII.GetBytes(signature);
        byte[] hash = H_MAC.ComputeHash(signatureBytes);
        // BitConverter gives "AB-CD-…", which becomes 40 lowercase hex characters for the 20-byte
        // SHA-1 result.
        string sigResult = BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();

        //create response
        return new Dictionary<string, string>() { { "MGS-Signature", sigResult }, { "MGS-Communication-Group", group } };
    }

    //device_name graph_type version salt
    public static string GetClientVersion() {
        return SystemInfo.deviceName + "." + SystemInfo.graphicsDeviceType + "-" + "0.3.4" + "-" + "234235432";
    }

    //handle response
    public static void VerifyResponse(Dictionary<string, string> headers, string body, string requestSignature) {
        string headersString = headers.Aggregate(string.Empty, (current, next) => current + ("{ " + next.Key + ", " + next.Value + " }\n"));
        Debug.Log("RESPONSE_HEADERS_" + headersString);

        string sid;
        string mgs_group;
        headers.TryGetValue("MGS-Communication-Group", out mgs_group);
        headers.TryGetValue("MGS-SID", out sid);

        string summary = mgs_group + sid + requestSignature + body;
        Debug.Log("SUMMURY_" + summary);

        byte[] signatureBytes = Encoding.ASCII.GetBytes(summary);
        byte[] hash = H_MAC.ComputeHash(signatureBytes);

        string calculatedHach = BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
        string responseHach;
        headers.TryGetValue("MGS-SIGNATURE", out responseHach);

        Debug.Log("CALCULATED_SIGN_" + calculatedHach);
        Debug.Log("RESPONSE_SIGN_" + responseHach);

        if (string.Equals(responseHach, calculatedHach))
            Debug.Log("RESPONSE_SIGNATURE_VALID");
        else
            Debug.Log("RESPONSE_SIGNATURE_NOT_VALID");
    }

    /// <summary>
    /// On Android the store depends only on whether the product id contains the lowercase text
    /// "amazon"; any runtime not listed maps to test_store.
    /// </summary>
    public static string GetStore(RuntimePlatform platform, string prodId) {
        if (platform == RuntimePlatform.IPhonePlayer || platform == RuntimePlatform.OSXPlayer) {
            return StoreType.apple_app_store;
        } else if (platform == RuntimePlatform.Android && prodId.Contains("amazon")) {
            return StoreType.amazon_app_store;
        } else if (platform == RuntimePlatform.Android) {
            return StoreType.google_play;
        } else {
            return StoreType.test_store;
        }
    }

    /// <summary>
    /// The same mapping as Purchaser.GetPlatform, returning the PlatformType values.
    /// </summary>
    public static string GetPlatform(RuntimePlatform platform) {
        if (platform == RuntimePlatform.IPhonePlayer) {
            return PlatformType.ios;
        } else if (platform == RuntimePlatform.Android) {
            return PlatformType.android;
        } else if (platform == RuntimePlatform.OSXPlayer) {
            return PlatformType.osx;
        } else {
            return PlatformType.test_platform;
        }
    }
}
