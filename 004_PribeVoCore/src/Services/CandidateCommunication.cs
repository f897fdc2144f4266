/*
 * Candidate contact choices: the requested channel and intent, and concrete routes that split
 * calls, SMS and WhatsApp between a phone and Windows.
 */
namespace PribeVo.Core.Services;

public enum CandidateCommunicationChannel
{
    WhatsApp,
    WhatsAppCall,
    Call,
    Sms,
}

public enum CandidateCommunicationIntent
{
    Call,
    Message,
}

public enum CandidateCommunicationRoute
{
    PhoneCall,
    PhoneSms,
    WindowsWhatsAppMessage,
    PhoneWhatsAppMessage,
    WindowsWhatsAppCall,
    PhoneWhatsAppCall,
}
