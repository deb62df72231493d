/*
 * Contract for a lock that is taken with a timeout in milliseconds and later released.
 */
namespace EventLogManager
{
    interface ILock
    {
        bool Equire(int msTimeout);
        void Release();
    }
}
