namespace LannoDor.Client.Entities
{
    /// <summary>
    /// How the user's organization pays for its subscription.
    /// </summary>
    public enum UsedPayment
    {
        None,
        Stripe,
        Apple,
        Google,
        AppleStore = Apple,
    }
}
