namespace Obriren.Network
{
    /// <summary>
    /// What went wrong in a session call; ExceptionHandler shows the localized text of the same
    /// name, and Session (any other session error) falls to its default text.
    /// </summary>
    public enum ExceptionType
    {
        Authentication,
        InvalidJoinCode,
        Forbidden,
        SessionDeleted,
        AlreadyInSession,
        NotAuthorized,
        RateLimited,
        Timeout,
        Transport,
        Session,
    }
}
