namespace Misadex.IpAccess.MongoDb;

/// <summary>
/// Where the package keeps its data when MongoDB is chosen.
/// </summary>
public sealed class IpAccessMongoDbOptions
{
    /// <summary>
    /// The downloaded lists (<c>"ipAccessLists"</c>).
    /// </summary>
    public string ListsCollection { get; set; } = "ipAccessLists";

    /// <summary>
    /// The blocked requests (<c>"ipAccessBlockedRequests"</c>).
    /// </summary>
    public string BlockedRequestsCollection { get; set; } = "ipAccessBlockedRequests";

    /// <summary>
    /// The count of private relay requests, one document for each day, with the addresses seen that day (<c>"ipAccessPrivateRelayDays"</c>).
    /// </summary>
    public string PrivateRelayDaysCollection { get; set; } = "ipAccessPrivateRelayDays";

    /// <summary>
    /// The single policy document (<c>"ipAccessPolicy"</c>).
    /// </summary>
    public string PolicyCollection { get; set; } = "ipAccessPolicy";

    /// <summary>
    /// The known-addresses catalogue (<c>"ipAccessPeople"</c>).
    /// </summary>
    public string PeopleCollection { get; set; } = "ipAccessPeople";
}
