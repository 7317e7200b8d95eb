/*
 * Callback contract through which a handler reports events, such as a dropped connection.
 */
namespace PrideTix
{
    public interface IMyObserver
    {
        void notify(string subject);
    }
}
