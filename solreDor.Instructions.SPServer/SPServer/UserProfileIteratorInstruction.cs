/*
 * Lets a caller hand each user profile, together with its profile manager, to every handler
 * subscribed to OnUserProfile; GetSamples supplies the sample configuration.
 */
namespace solreDor.Instructions.SPServer
{
    using System.Collections.Generic;
    using Microsoft.Office.Server.UserProfiles;

    public class UserProfileIteratorInstruction : solreDor.Instructions.AbstractInstruction
    {
        // Parameters
        public string Filter = string.Empty;
        public string Url = @"http://SP";
        public delegate void UserProfileAction(UserProfile profile, UserProfileManager manager);
        public event UserProfileAction OnUserProfile = null;

        public virtual void CallOnUserProfile(UserProfile userP, UserProfileManager manager)
        {
            // With no handler subscribed the call does nothing, so it can run before anything
            // subscribes.
            if (OnUserProfile != null)
            {
                OnUserProfile(userP, manager);
            }
        }

        public override List<AbstractInstruction> GetSamples()
        {
            // The sample is an OnTheFlyInstruction whose source text holds only blank lines.
            var one = new OnTheFlyInstruction { InstanceId = "Id-Optional-22", Tags = new[] { "Sample" } };
            one.SetSourceCode(@"

");

            return new List<AbstractInstruction>
            {
                one
            };
        }
    }
}
