namespace ObvoRio.Updates
{
    /// <summary>
    /// The release-signing trust for the registry.
    /// Embedded in the binary because a feed signed by a key fetched *from the
    /// feed* is not signed at all. Two keys are trusted: the active one and a
    /// standby successor.
    /// </summary>
    public static class ObvoRioReleaseKeys
    {
        /// <summary>The key the registry signs with.</summary>
        public const string ActiveId = "rel-2026a";

        /// <summary>Active key, ECDSA P-256 SPKI, base64.</summary>
        public const string ActiveSpki =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYspiP4hSzf2X2Cv4uubfEJqbeovWeiZUJywRAJw1J6tj0ucsPuLKBLS8+jT2tc7Q7MUFNvXOek/VsXWImHdaPg==";

        /// <summary>The pre-minted successor key.</summary>
        public const string StandbyId = "rel-2026b";

        /// <summary>Standby key, ECDSA P-256 SPKI, base64.</summary>
        public const string StandbySpki =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnkwt4c6+Dj/el/n6A/IaoeNPnGakfB2rkA4T6tRfKzX4Vg1EVL1tdh/sWWtleC/e37pf5KjYklUd3ly/BY6wVQ==";

        public static TrustedKeys Production => TrustedKeys.FromBase64(
            new System.Collections.Generic.KeyValuePair<string, string>(ActiveId, ActiveSpki),
            new System.Collections.Generic.KeyValuePair<string, string>(StandbyId, StandbySpki));

        public const string UpdatesBaseUrl = "https://updates.product.example/";
        public const string TelemetryEndpoint = "https://updates-api.product.example/v1/events";

        /// <summary>The feed folder for a product/channel under the public
        /// updates host.</summary>
        public static string FeedUrl(string product, string channel)
            => UpdatesBaseUrl + product + "/" + channel + "/";
    }
}
