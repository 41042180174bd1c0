using System;
using System.Linq;
using System.Security.Cryptography;
using IDTechSDK;
using PKIServiceStandIn;
using Xunit;

// The reader stand-in is static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelnoLor.Tests
{
    static class Reader
    {
        public const string Ack = "0600";

        public static byte[] B(string hex) => Common.getByteArray(hex);

        public static string H(byte[] bytes) => Common.getHexStringFromBytes(bytes).ToUpper();

        public static void Play(DEVICE_PROTOCOL_Types protocol, params string[] replies)
        {
            Signing.Service.Users = null;
            StandInReader.Play(protocol, replies.Select(B).ToArray());
        }

        public static string Sent(int index) => H(StandInReader.Sent[index]);

        /// <summary>
        /// The signed 30-day window: the stamps of now and of 30 days on.
        /// </summary>
        public static string Window(Func<DateTime, string> stamp) => stamp(DateTime.UtcNow) + stamp(DateTime.UtcNow.AddDays(30));
    }

    /// <summary>
    /// The signing stand-in, started once at the address App.config names.
    /// </summary>
    static class Signing
    {
        public static readonly CertServiceStandIn Service = Start();

        static CertServiceStandIn Start()
        {
            CertServiceStandIn service = new CertServiceStandIn("http://127.0.0.1:8732/");
            service.Start();
            return service;
        }

        public static void AssertSigned(string data, string signature)
        {
            Assert.Equal(512, signature.Length);
            Assert.True(Service.Key.VerifyData(Reader.B(data), Reader.B(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }
}
