/*
 * Fixed choices for audio direction, push delivery channel and top-up payment method.
 */
namespace Indigo.Models;

public enum AudioDeviceType
{
    Input,
    Output
}

public enum PushPlatform
{
    Apns,
    ApnsVoip,
    Fcm
}

public enum TopUpMethod
{
    CardStripe,
    PayPal,
    CashApp,
    Bitcoin,
    Ethereum
}
