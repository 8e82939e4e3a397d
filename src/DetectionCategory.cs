namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Detection categories that can be enabled on a scanner besides malware, which is always detected.
    /// </summary>
    public enum DetectionCategory
    {
        AdvertisingSpy,
        ApplicationOfDubiousOrigin,
        BackdoorControlSoftware,
        Dialer,
        Game,
        HiddenExtension,
        JokeProgram,
        Compression,
        Phishing,
        SecurityViolation,
        Adwertisement,
        PotentialFraudulentSoftware,
        PotentialUnwantedApplication
    }
}
