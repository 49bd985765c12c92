/*
 * Backup record serialized to JSON, holding only the saved image path.
 */
namespace Privaro.Channels.Agent.UserProfile
{
    using System;

    public class UserProfile
    {
        public String? ImagePath { get; set; }
    }
}
