namespace Drarator.FlexibleFormz.Integrations.Canvas.JsonClasses.Users
{
    /// <summary>
    /// The user returned by POST /api/v1/accounts/:account_id/users. Canvas sends id as a number;
    /// it is read as text because it is stored as an alternate id.
    /// </summary>
    public class CreateUserResponse
    {
        public string id { get; set; }
    }
}
