/*
 * Goes through every user profile reachable from the site at Url and raises OnUserProfile for each
 * one, optionally only for account names that begin with Filter. Run opens the site, gets its
 * service context and a UserProfileManager, and hands each profile together with that manager to
 * CallOnUserProfile.
 */
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Web;

namespace solreDor.Instructions.UserProfiles
{
  public class UserProfileIteratorInstruction : AbstractInstruction
  {
    public string Url = "https://url";
    /// <summary>
    /// When empty, every profile is passed on; otherwise the match is a case-sensitive,
    /// culture-sensitive prefix test on the account name.
    /// </summary>
    public string Filter = String.Empty;

    public UserProfileIteratorInstruction()
    {

    }

    public override List<AbstractInstruction> GetSamples()
    {
      OnTheFlyInstruction instance = new OnTheFlyInstruction()
      {
        InstanceId = "UserProfileIteratorInstruction",
        Tags = new string[] { "sp" },
        Instruction = "<UserProfileIteratorInstruction url=\"https://url\" />"
      };
      // The sample of the SPServer twin: an on-the-fly instruction with empty source code.
      var one = new OnTheFlyInstruction { InstanceId = "Id-Optional-22", Tags = new[] { "Sample" } };
      one.SetSourceCode(@"

");

      return new List<AbstractInstruction> { instance, one };
    }

    public delegate void UserProfileAction(UserProfile profile, UserProfileManager manager);

    public event UserProfileAction OnUserProfile;


    /// <summary>
    /// Does nothing when no handler is attached; subclasses can override it to act on each profile.
    /// </summary>
    public virtual void CallOnUserProfile(UserProfile userP, UserProfileManager manager)
    {
      if (OnUserProfile != null)
      {
        OnUserProfile(userP, manager);
      }
    }


    public override void Run()
    {
      using (SPSite spsite = new SPSite(Url))
      {
        using (SPWeb web = spsite.RootWeb)
        {
          SPServiceContext context = SPServiceContext.GetContext(spsite);
          UserProfileManager manager = null;
          try
          {
            manager = new UserProfileManager(context);
            var enm = manager.GetEnumerator();
            // Any exception, including one thrown by a handler, ends the walk and is only logged.
            while (enm.MoveNext())
            {
              UserProfile profile = enm.Current as UserProfile;
              if (!String.IsNullOrEmpty(Filter))
              {
                if (!profile[PropertyConstants.AccountName].Value.ToString().StartsWith(Filter))
                {
                  continue;
                }
              }              
              this.CallOnUserProfile(profile, manager);
            }
          }
          catch (Exception ex)
          {
            this.LogException(ex);
          }
        }
      }
    }
  }
}
