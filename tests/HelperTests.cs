/*
 * Checks the small helpers that the handlers lean on: Triple DES with a 24-character key, fen to
 * yuan conversion, the character filter for user input, XML to JSON, HMAC-MD5 and HMAC-SHA1
 * signing, RSA signing and verification, and MUJson decoding. Each test calls its helper directly,
 * with no site settings or database.
 */
using System;
using System.Text;
using MUTools;
using Server.Tools;
using Xunit;

public class HelperTests
{
    [Fact]
    public void TripleDesRoundTripsAndABadCipherGivesNothing()
    {
        string key = "123456789012345678901234";
        string cipher = AnzhiDeCode.Encrypt3Des("{\"uid\":\"安智1\"}", key);
        Assert.Equal("{\"uid\":\"安智1\"}", AnzhiDeCode.Decrypt3Des(cipher, key));
        // Decrypt3Des answers an empty string rather than throwing when the input is not Base64.
        Assert.Equal("", AnzhiDeCode.Decrypt3Des("not base64!", key));
    }

    [Fact]
    public void FenBecomeWholeYuan()
    {
        Assert.Equal("6", FenZhuanYuan.Yuan("600"));
        // 650 fen is 6.5 yuan; the fraction is dropped, which gives "6".
        Assert.Equal("6", FenZhuanYuan.Yuan("650"));
    }

    [Fact]
    public void InvalidCharactersAndSqlCommentsAreRefused()
    {
        // Letters, digits, underscore and dot pass; a quote, a double dash or null fail.
        Assert.True(CharactersCheck.CheckInvalidCharacters("MUu_1.a"));
        Assert.False(CharactersCheck.CheckInvalidCharacters("u'1"));
        Assert.False(CharactersCheck.CheckInvalidCharacters("u--1"));
        Assert.False(CharactersCheck.CheckInvalidCharacters(null));
    }

    [Fact]
    public void XmlBecomesJson()
    {
        Assert.Equal("{\"IdentityInfo\":{\"AccountID\":\"7\"}}", XmlToJson.ToJson("<IdentityInfo><AccountID>7</AccountID></IdentityInfo>"));
    }

    [Fact]
    public void HmacSignaturesFollowRfc2202()
    {
        // The MD5 variant gives uppercase hex, and the SHA-1 variant gives Base64.
        Assert.Equal("750C783E6AB0B503EAA86E310A5DB738", HmacSign.MakeHmacMd5Sig("what do ya want for nothing?", "Jefe"));
        Assert.Equal("7/zfauXrL6LSdBbV8YTfnCWafHk=", HmacSign.MakeHmacSha1Sig("what do ya want for nothing?", "Jefe"));
    }

    [Fact]
    public void RsaSignaturesVerifyOnlyForTheirText()
    {
        // RsaKeys gives the private key first and the public key second.
        string[] keys = Site.RsaKeys();
        string privateKey = keys[0], publicKey = keys[1];

        string sign = RSAUtils.RsaWithPrivateKeySign("amount=6&order=MU1", privateKey);

        Assert.True(RSAHW.verifySignature("amount=6&order=MU1", sign, publicKey));
        Assert.True(RSAUtils.validSign("amount=6&order=MU1", sign, publicKey));
        // Changing 6 to 60 in the signed text makes verification fail.
        Assert.False(RSAHW.verifySignature("amount=60&order=MU1", sign, publicKey));
    }

    [Fact]
    public void JsonDecodesToTablesAndListsOrNothing()
    {
        System.Collections.Hashtable table = (System.Collections.Hashtable)MUJson.jsonDecode("{\"a\":[1,\"2014-04-15 12:00\"],\"b\":{\"c\":true}}");
        // Arrays decode to ArrayList and objects to Hashtable; a string that looks like a
        // timestamp stays a string.
        Assert.Equal("2014-04-15 12:00", ((System.Collections.ArrayList)table["a"])[1]);
        Assert.Equal(true, ((System.Collections.Hashtable)table["b"])["c"]);
        // Input that is not JSON, or is empty, decodes to null.
        Assert.Null(MUJson.jsonDecode("uid|123"));
        Assert.Null(MUJson.jsonDecode(""));
    }
}
