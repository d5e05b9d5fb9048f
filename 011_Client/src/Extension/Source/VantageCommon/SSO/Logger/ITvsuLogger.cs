/*
 * Declares a logger contract with three message levels: info, warning and severe.
 */
namespace Tvsu.Util.Log
{
    public interface ITvsuLogger
    {
        void Info(string message);
        void Warning(string message);
        void Severe(string message);
    }
}
