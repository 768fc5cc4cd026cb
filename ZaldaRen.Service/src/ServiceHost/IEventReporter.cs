/*
 * Declares two reporting levels, information and error, each taking one message.
 */
namespace ZaldaRen.ServiceHost;

internal interface IEventReporter
{
    void Information(string message);
    void Error(string message);
}
