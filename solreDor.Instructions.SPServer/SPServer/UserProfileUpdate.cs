/*
 * Applies lists of user profile property changes in SharePoint Server. Run hands Url and Records
 * to Update, which opens the site, gets a UserProfileManager from the site's service context,
 * finds each record's profile by its formatted account name and sends each PropertyValue to
 * UpdateProperty. A PropertyValue with several values under add or update is split there into one
 * single-value add per value. UpdateProperty branches on core property type and the multivalued
 * flag and applies the lowercase operations, while PropertyUpdate handles Overwrite, Append, Clear
 * and SetIfEmpty for nvarchar, ntext and Taxonomy. A profile's changes are saved by one Commit
 * after all of its properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;
using System.Xml.Serialization;
using solreDor.Instructions.BO;
using Microsoft.Office.Server.UserProfiles;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions.SPServer
{
    /// <summary>
    /// Overrides GetSamples and Run from AbstractInstruction; Url and Records are the data it
    /// carries, and both are read only when Run starts.
    /// </summary>
    public class UserProfileUpdate : AbstractInstruction
    {

        /// <summary>
        /// Backing field for Url; it stays null until set, and Run passes it unchanged to the
        /// SPSite constructor in Update.
        /// </summary>
        private string url;

        /// <summary>
        /// Each record names one account and the property changes for it; records are handled in
        /// list order, and an empty list still opens the site and creates the manager but changes
        /// nothing.
        /// </summary>
        public List<UserProfileRecord> Records = new List<UserProfileRecord>();
        // Set by the sample; nothing reads it.
        public string Description = string.Empty;

        /// <summary>
        /// Left empty; every field starts from its initializer.
        /// </summary>
        public UserProfileUpdate()
        {}

        /// <summary>
        /// Builds one example instruction tagged "test" whose single record adds to Departement;
        /// the Split on ',' gives ["Value A", "Value B"], so Update would turn it into two separate
        /// add calls, one per value.
        /// </summary>
        public override List<AbstractInstruction> GetSamples()
        {  
            return
            new AbstractInstruction[]
            {
                   new UserProfileUpdate
                   {
                        Tags=new[] {"test"},
                        Description="Test",
                        Records=new List<UserProfileRecord>{
                            new UserProfileRecord{
                                UserName="test@domaine.dom",
                                Properties=new List<PropertyValue>{
                                    new PropertyValue{
                                        Name="Departement",
                                        Values="Value A,Value B".Split(new[]{','}).ToList(),
                                        UpdateType=UserProfilePropertySetType.add

                                    }
                                }
                            }
                        }
                   }
                   
            }.ToList();
        }


        /// <summary>
        /// Plain accessor over url with no checks; the address is only used when Update constructs
        /// the SPSite.
        /// </summary>
        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        /// <summary>
        /// Uses the instance's own Url and Records, so both must be set before Run is called;
        /// saving happens per profile inside Update.
        /// </summary>
        public override void Run()
        {
            this.Update(this.Url, Records);
            
        }

        /// <summary>
        /// Applies one PropertyValue to one profile, branching on the core property's type
        /// ("string", "date", "integer", "boolean") and then on whether it is multivalued. A property name
        /// not found on the profile's subtype is silently skipped. Each branch returns on its own,
        /// so only a type outside these four reaches PropertyUpdate (the other core types) and the
        /// final log line.
        /// </summary>
        private void UpdateProperty(UserProfile profile, PropertyValue propertyvalue)
        {
            // Logs the name and operation before the lookup, so this line appears even when the
            // property is then skipped as unknown.
            this.WriteToLog("do update : Property {0} - type :{1}", propertyvalue.Name, ((UserProfilePropertySetType)propertyvalue.UpdateType).ToString());
            // Searches the properties of the profile's subtype with an exact, case-sensitive name
            // match; PropertyUpdate below looks in profile.Properties instead.
            var property = profile.Subtype.Properties.ToList().Where(x => x.Name == propertyvalue.Name).FirstOrDefault();
            if (property == null) //// check for the existence of the trget property
            {
                return; //// otherwise exit
            }

            // Only the string check lowercases the type name; "date", "integer" and "boolean" are
            // compared exactly as written.
            if (property.CoreProperty.Type.ToLower() == "string")//// if the property is a string
               
            {
              
                // Multivalued string properties are changed through the value collection's Add,
                // Remove and Clear, while the single-valued branch below assigns Value.
                if (property.CoreProperty.IsMultivalued)
             
                {
                    // Joins the values with ';' for the log only, e.g. ["A", "B"] gives "A;B"; the
                    // count check keeps Aggregate, which throws on an empty sequence without a
                    // seed, from running on an empty list.
                    this.WriteToLog("values = {0}", propertyvalue.Values.Count == 0 ? "" : propertyvalue.Values.Aggregate((x, y) => x + ";" + y));
                    //// if multivalue
                    var value = profile[property.Name]; ; 
                    // Update() sends lists of one or zero values here, or longer lists for replace,
                    // remove and clear, of which only the first value is used.
                    switch (propertyvalue.UpdateType.Value)
                    {
                        // Add appends only the first input value and leaves existing entries in
                        // place; nothing is added when Values is empty or the profile returned no
                        // value collection.
                        case UserProfilePropertySetType.add:
                           
                            if (value != null && propertyvalue.Values.Count() > 0) ////is not empty
                            {
                                var newValue = propertyvalue.Values.First();//// should have only one value
                              
                                // The limit is the core property's MaxCharacters; Left is applied
                                // only when the value has more characters than that, otherwise the
                                // value is added as given.
                                if (newValue.Count () > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);//// no more than the mac char of the property
                                value.Add(newValue); //// add it
                            }
                            break;
                        case UserProfilePropertySetType.replace:
                            // Replace clears before it looks at Values, so a replace with an empty
                            // list leaves the property with no values; otherwise the first value
                            // alone is added back.
                            value.Clear(); //// remove everything
                           
                            if (propertyvalue.Values.Count() == 0) break; ////if no values break
                            var replacement = propertyvalue.Values.First(); ////there is only one
                            if (replacement.Count() > property.CoreProperty.MaxCharacters) replacement = replacement.Left(property.CoreProperty.MaxCharacters);//// preserve the maz char length
                            value.Add(replacement);
                            break;
                        // Update moves a value to the end: with stored [A, B, C] and input B,
                        // newValues is [A, C], the collection is cleared, and A, C, B are added
                        // back; an input not yet stored is appended after all existing values.
                        case UserProfilePropertySetType.update:
                           var existingValues = value.ValueCollection();
                            // ToList materializes the filtered values before Clear runs, so they
                            // survive the clearing and can be added back.
                            var newValues = existingValues.Where(x => x != propertyvalue.Values.FirstOrDefault()).ToList(); //// eliminate existing value=
                            value.Clear(); //// remove everything
                            // With an empty Values list FirstOrDefault is null, nothing is
                            // filtered out or appended, and the same values are written back.
                            if (propertyvalue.Values.Count() > 0)//// that those values are not empty
                            {
                                var newValue = propertyvalue.Values.First();////there is only one
                                if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);////preserve the maz char length
                                newValues.Add(newValue);//// add the new value 
                               
                            }

                            foreach (var s in newValues) //// and recreate all values
                            {
                                value.Add(s);
                            }
                            break;

                        case UserProfilePropertySetType.remove:

                            // Remove acts only when the profile has a value and the first input
                            // value is among the stored ones; a value that is not stored is
                            // ignored rather than passed to Remove.
                            if (value.Value != null) //// if not empty
                            {
                                if (propertyvalue.Values.Count() > 0)//// the those values are not empty
                                {
                                    if (value.ValueCollection().Contains(propertyvalue.Values.First()))  //targetted value must exist
                                    { 
                                        value.Remove(propertyvalue.Values.First());//// remove the taget value
                                    }
                                }
                            }
                            break;
                        case UserProfilePropertySetType.clear:

                            // Clear empties the collection only when it currently holds a value
                            // and never reads Values.
                            if (value.Value != null)//// if not emprty
                            {
                                value.Clear(); ////remove everyting
                            }
                            break;
                        // Operations outside these five, such as Overwrite or Append, land here
                        // and leave a string property unchanged, because the return after this
                        // block keeps strings away from PropertyUpdate.
                        default:
                           break;


                    }
                   
                }
                else //// if not multi value
                {
                    // Only the first input value is logged here, and it is also the only one any
                    // case below uses.
                    this.WriteToLog("values = {0}", propertyvalue.Values.Count==0 ? "" : propertyvalue.Values.First());
                    var value = profile[property.Name];  
                    
                    switch (propertyvalue.UpdateType.Value)
                    {
                        
                        // For a single value, add overwrites the stored value, but only when an
                        // input value exists; an empty Values list leaves the current value in
                        // place.
                        case UserProfilePropertySetType.add:

                            if (value != null && propertyvalue.Values.Count() > 0)//// is not empty
                            {
                                var newValue=propertyvalue.Values.First();
                                if (newValue.Count () >property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);//// keep the maximum len of the property
                                value.Value=newValue;
                            }
                            break;
                        // Replace and update do the same steps here: the value is blanked to an
                        // empty string and then set to the first input value if there is one, so
                        // an empty list leaves an empty string.
                        case UserProfilePropertySetType.replace:
                                value.Value=string.Empty;////remove the value
                                if (propertyvalue.Values.Count() > 0)//// if there is a value
                                {
                                    var newValue = propertyvalue.Values.First();
                                   
                                    if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);//// keep the maximum len of thr property
                                   
                                    value.Value = newValue;
                                }
                           
                           break;
                        case UserProfilePropertySetType.update:

                            value.Value=string.Empty;////wipe the value
                            if (propertyvalue.Values.Count() > 0) //// if some valaues exist
                            {
                                var newValue = propertyvalue.Values.First();
                               if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);/// preserve the maximum len of the property
                                value.Value = newValue; ////give it its value
                            }
                            
                            break;
                        
                        // Remove stores an empty string while clear below stores null; neither
                        // reads Values, so any stored value is dropped whatever the input holds.
                        case UserProfilePropertySetType.remove:

                        if (value.Value != null) //// if value not empty
                            {
                                value.Value = string.Empty; //// remove it
                            }

                            break;
                        case UserProfilePropertySetType.clear:
                            if (value.Value != null)//// if not empty
                            {
                                value.Value=null; ////remove everything
                            }
                            break;
                        default:
                            break;
                    }


                }
                // Returning here keeps string properties out of the date, integer and boolean
                // checks and out of PropertyUpdate.
                return;
            }//// end of string type properties


            // Date strings have every "T" turned into a space before trimming and storing, so an ISO
            // form such as "2020-01-02T10:00" becomes "2020-01-02 10:00". Multivalued dates are
            // stored as these strings; single-valued ones go through DateUtils.ParseDate.
            if (property.CoreProperty.Type == "date")//// if the property is a date
            {

                // Multivalued dates follow the same rules per operation as multivalued strings;
                // the only addition is the "T" replacement on input values.
                if (property.CoreProperty.IsMultivalued)
                {
                    this.WriteToLog("multivalued date");
                    
                    this.WriteToLog("values = {0}", propertyvalue.Values.Count == 0 ? "" : propertyvalue.Values.Aggregate((x, y) => x + ";" + y));
                    //// if multivalue
                    var value = profile[property.Name]; ;
                    switch (propertyvalue.UpdateType.Value)
                    {
                        case UserProfilePropertySetType.add:
                            if (value != null && propertyvalue.Values.Count() > 0)//// if value not empty
                            {

                                // The replacement keeps the length unchanged, one character for
                                // one, so the MaxCharacters check gives the same result as on the
                                // raw input.
                                var newValue = propertyvalue.Values.First().Replace("T", " ");
                                if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);////preserve the maximum len
                                value.Add(newValue);////add
                            }
                            break;
                        case UserProfilePropertySetType.replace:
                            // As with strings, an empty Values list leaves the collection cleared.
                            value.Clear(); //// remove everything
                            if (propertyvalue.Values.Count() == 0) break;////if no values break
                            var replacement = propertyvalue.Values.First().Replace("T", " ");////not if no value, wnat to keep, but otherwise open for enh
                            if (replacement.Count() > property.CoreProperty.MaxCharacters) replacement = replacement.Left(property.CoreProperty.MaxCharacters);
                            value.Add(replacement);
                            break;
                        case UserProfilePropertySetType.update:
                            var existingValues = value.ValueCollection();
                            // The existing values are compared with the raw input, which still
                            // contains any "T", while the added value has it as a space.
                            var newValues = existingValues.Where(x => x != propertyvalue.Values.FirstOrDefault()).ToList(); //// eliminate existing value=
                            value.Clear(); //// remove everything
                            if (propertyvalue.Values.Count() > 0)//// that those values are not empty
                            {
                                var newValue = propertyvalue.Values.First().Replace("T", " ");////there is only one
                                if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);//// preserve the maz char length
                                newValues.Add(newValue);//// add the new value 
                            
                            }

                            // Values kept from the old collection are re-added exactly as they
                            // were stored; only the appended value has had its "T" replaced.
                            foreach (var s in newValues) //// and recreate all values
                            {
                                value.Add(s);
                            }
                            break;

                        case UserProfilePropertySetType.remove:

                            if (value.Value != null)
                            {
                                if (propertyvalue.Values.Count() > 0)//// the those values are not empty
                                {
                                   // Both the lookup and the removal use the spaced form, so an
                                   // input "2020-01-02T10:00" matches a stored "2020-01-02 10:00".
                                   if (value.ValueCollection().Contains(propertyvalue.Values.First().Replace("T", " ")))
                                   {  
                                       
                                       value.Remove(propertyvalue.Values.First().Replace("T", " "));
                                   }
                                }
                            }
                            break;
                        case UserProfilePropertySetType.clear:

                            if (value.Value != null)
                            {
                                value.Clear();
                            }
                            break;
                        default:
                            break;


                    }
                    this.WriteToLog("END -multivalued date");
                }
                else //// if not multi value
                {
                    this.WriteToLog("date non multivalued");
                    this.WriteToLog("values = {0}", propertyvalue.Values.Count == 0 ? "" : propertyvalue.Values.First());
                    var value = profile[property.Name];
                    switch (propertyvalue.UpdateType.Value)
                    {
                        case UserProfilePropertySetType.add:

                            if (value != null && propertyvalue.Values.Count() > 0)//// is not empty
                            {
                                var newValue = propertyvalue.Values.First().Replace("T", " ");
                                if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);//// keep the maximum len of the property
                                // Single-valued dates store the result of DateUtils.ParseDate on
                                // the spaced, length-limited string rather than the string itself.
                                value.Value = DateUtils.ParseDate(newValue);
                            }
                            break;
                        case UserProfilePropertySetType.replace:
                            // Replace blanks the value first, so with no input value the property
                            // is left as an empty string.
                            value.Value = string.Empty;//// remove value
                            if (propertyvalue.Values.Count() > 0)//// if there are value
                            {
                                var newValue = propertyvalue.Values.First().Replace("T", " ");
                                if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);//// keep the maximum len of thr property
                                value.Value = DateUtils.ParseDate(newValue); ////update
                                
                            }

                            break;
                        // Same steps as replace; any values after the first are ignored.
                        case UserProfilePropertySetType.update:

                            value.Value = string.Empty; 
                            if (propertyvalue.Values.Count() > 0)
                            {
                                var newValue = propertyvalue.Values.First().Replace("T", " ");
                                if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);/// preserve the maximum len of the property
                                value.Value = DateUtils.ParseDate(newValue);
                            }
                           
                            break;

                        case UserProfilePropertySetType.remove:

                            // Remove stores an empty string and clear stores null, as for
                            // single-valued strings.
                            if (value.Value != null)
                            {
                                value.Value = string.Empty;
                            }
                            break;
                        case UserProfilePropertySetType.clear:
                            if (value.Value != null)
                            {
                                 value.Value = null;
                            }
                            break;
                        default:
                            break;
                    }

                    this.WriteToLog("END -date non multivalued");
                }
                return;
            }//// end of date



          

            // Integer inputs are length-limited as text and then passed through TryToIntAuto
            // before each store or lookup.
            if (property.CoreProperty.Type == "integer")//// if the property as an integer
            {

                if (property.CoreProperty.IsMultivalued)
                {
                    this.WriteToLog("integer multi value");
                    this.WriteToLog("values = {0}", propertyvalue.Values.Count == 0 ? "" : propertyvalue.Values.Aggregate((x, y) => x + ";" + y));
                    //// if multivalue
                    var value = profile[property.Name]; ;
                    switch (propertyvalue.UpdateType.Value)
                    {
                        case UserProfilePropertySetType.add:
                            // Add checks for a value collection and for input in two separate
                            // steps; with either one missing nothing is added.
                            if (value != null)//// if not empty
                            {
                                if (propertyvalue.Values.Count () > 0)//// if not empty
                                { 
                                    
                                    var newValue = propertyvalue.Values.First();

                                    if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);//// preserve the maximum len of the property

                                    value.Add(newValue.TryToIntAuto());//// and add it, tirytoint to produce an empty int if it does not parse
                                }
                            }
                            break;
                        case UserProfilePropertySetType.replace:
                            // Replace clears first, so an empty Values list leaves the collection
                            // empty; otherwise only the converted first value is added.
                            value.Clear(); //// remove all values
                            if (propertyvalue.Values.Count() == 0) break; //// if no values break
                            var replacement = propertyvalue.Values.First();

                            if (replacement.Count() > property.CoreProperty.MaxCharacters) replacement = replacement.Left(property.CoreProperty.MaxCharacters);//// preserve the maximum len of the property

                            value.Add(replacement.TryToIntAuto());////add
                            break;
                        case UserProfilePropertySetType.update:
                            var existingValues = value.ValueCollection();
                            // Stored entries are compared with the raw input text; if the entries
                            // read back as "2" and "1" and the input is "2", newValues is ["1"],
                            // the converted "2" is appended, and the collection ends as 1, 2.
                            var newValues = existingValues.Where(x => x != propertyvalue.Values.FirstOrDefault()).ToList(); //// eliminate existing value=
                            value.Clear(); //// remove everything
                            if (propertyvalue.Values.Count() > 0)//// that those values are not empty
                            {
                                var newValue = propertyvalue.Values.First();////there is only one
                                if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);//// preserve the maz char length
                                newValues.Add(newValue.TryToIntAuto().ToString());//// add the new value 
                            }

                            foreach (var s in newValues) //// and recreate all values
                            {
                                // The working list holds text, so every entry, kept or new, goes
                                // through TryToIntAuto again before it is added to the collection.
                                value.Add(s.TryToIntAuto());
                            }
                            break;

                        case UserProfilePropertySetType.remove:

                            if (value.Value != null)//// if is not empty
                            {
                                if (propertyvalue.Values.Count() > 0)//// the those values are not empty
                                {
                                    // Containment is checked on the text form of the converted
                                    // input, and Remove then receives the converted value itself,
                                    // so that text must appear in ValueCollection for Remove to
                                    // run.
                                    if (value.ValueCollection().Contains(propertyvalue.Values.First().TryToIntAuto().ToString()))
                                    {
                                        value.Remove(propertyvalue.Values.First().TryToIntAuto());

                                    }
                                }
                            }

                            break;
                        case UserProfilePropertySetType.clear:

                            if (value.Value != null)
                            {
                                value.Clear();
                            }
                            break;
                        default:
                            break;


                    }
                    this.WriteToLog("END -integer multi value");
                }
                else //// if not multi value
                {
                    this.WriteToLog("integer non multi value ");
                    this.WriteToLog("values = {0}", propertyvalue.Values.Count == 0 ? "" : propertyvalue.Values.First());
                    var value = profile[property.Name];
                    switch (propertyvalue.UpdateType.Value)
                    {
                        case UserProfilePropertySetType.add:

                            // Single-valued integer add stores the converted first value only when
                            // a value object and an input value both exist.
                            if (value != null)
                            {
                                if (propertyvalue.Values.Count()>0) //// if not empty
                                { 
                                
                                    var newValue = propertyvalue.Values.First();
                                    if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);//// keep the maximum len of the property
                                    value.Value = newValue.TryToIntAuto();
                                }
                            }
                            break;
                        case UserProfilePropertySetType.replace:
                            // Replace and update blank the value to an empty string first and then
                            // store the converted first input, if any.
                            value.Value = string.Empty;
                            if (propertyvalue.Values.Count() > 0)
                            {   
                                var newValue = propertyvalue.Values.First();
                               
                                if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);//// keep the maximum len of thr property
                                
                                value.Value = newValue.TryToIntAuto();
                            }

                            break;
                        case UserProfilePropertySetType.update:

                            value.Value = string.Empty;
                            if (propertyvalue.Values.Count() > 0)
                            {
                                var newValue = propertyvalue.Values.First();
                                if (newValue.Count() > property.CoreProperty.MaxCharacters) newValue = newValue.Left(property.CoreProperty.MaxCharacters);/// preserve the maximum len of the property
                                value.Value = newValue.TryToIntAuto();
                            }

                            break;

                        case UserProfilePropertySetType.remove:

                            // Remove stores an empty string and clear stores null; Values is not
                            // read by either.
                            if (value.Value != null)
                            {
                                value.Value = string.Empty;
                            }
                            break;
                        case UserProfilePropertySetType.clear:
                            if (value.Value != null)
                            {
                                value.Value = null;
                            }
                            break;
                        default:
                            break;
                    }

                    this.WriteToLog("END -integer non multi value");
                }
                return;
            }//// end of integer


            // For multivalued booleans the branch only writes a log line and leaves the property
            // unchanged; single-valued ones accept only input that passes IsBool.
            if (property.CoreProperty.Type == "boolean")
            {
                ////no need for special things
                if (property.CoreProperty.IsMultivalued)
                {
                    this.WriteToLog("!!!!Search the API for Boolean Multi-value");

                }
                else //// if not multi value
                {
                    this.WriteToLog("!!!! Not Multi-Value");
                   
                    var value = profile[property.Name];
                    switch (propertyvalue.UpdateType.Value)
                    {
                        case UserProfilePropertySetType.add:

                            // Add logs and stores only when a value object exists; input failing
                            // IsBool is logged, and the break leaves the switch without touching
                            // the property.
                            if (value != null)
                            {
                                
                                this.WriteToLog("values = {0}", propertyvalue.Values.Count == 0 ? "" : propertyvalue.Values.First());
                                if (propertyvalue.Values.Count() > 0) //// if not empty
                                {

                                    var newValue = propertyvalue.Values.First();
                                    
                                    if (!newValue.IsBool())
                                    {
                                        this.WriteToLog("Value not a valid boolean value - should be true or false.");
                                        break;
                                    }
                                    value.Value = newValue.ParseBool();
                                    this.WriteToLog("The update value is {0}", newValue);
                                }
                                
                            }
                            break;
                        case UserProfilePropertySetType.replace:
                            // Replace blanks the value before the IsBool check, so an invalid
                            // input leaves the property as an empty string, whereas add leaves it
                            // as it was.
                            value.Value = string.Empty;
                          
                            if (propertyvalue.Values.Count() > 0)
                            {
                                
                                var newValue = propertyvalue.Values.First();
                                if (!newValue.IsBool())
                                {
                                    this.WriteToLog("Value not a valid boolean value - should be true or false.");
                                    break;
                                }
                               ;
                                value.Value = newValue.ParseBool();
                                this.WriteToLog("The replace  value is {0}", newValue);
                            }

                            break;
                        case UserProfilePropertySetType.update:

                            // Update behaves like replace: blank first, then store ParseBool of
                            // the first value if it passes IsBool.
                            value.Value = string.Empty;
                            if (propertyvalue.Values.Count() > 0)
                            {
                                var newValue = propertyvalue.Values.First();
                                if (!newValue.IsBool())
                                {
                                    this.WriteToLog("Value not a valid boolean value - should be true or false.");
                                    break;
                                }

                                value.Value = newValue.ParseBool();
                            }

                            break;

                        case UserProfilePropertySetType.remove:

                            // Remove stores an empty string and clear stores null, as for the
                            // other single-valued types.
                            if (value.Value != null)
                            {
                                value.Value = string.Empty;
                            }
                            break;
                        case UserProfilePropertySetType.clear:
                            if (value.Value != null)
                            {
                                value.Value = null;
                            }
                            break;
                        default:
                            break;
                    }

                    this.WriteToLog("END -integer non multi value");
                }
                // This return keeps boolean properties, including the multivalued ones that were
                // only logged, away from PropertyUpdate.
                return;
            }//// end of boolean

            // The other core types ("nvarchar", "ntext", "Taxonomy"), with the Overwrite, Append,
            // Clear and SetIfEmpty operations.
            PropertyUpdate(profile, propertyvalue);

            this.WriteToLog("END -UPDATE_PROPERTY {0}", propertyvalue.Name); // in the end


            
           

        }

        /// <summary>
        /// Handles the capitalized operations for nvarchar, ntext and Taxonomy core types; other
        /// types, and lowercase operations on these types, leave the property unchanged. Logging
        /// here goes through LogManager.Info instead of WriteToLog.
        /// </summary>
        void PropertyUpdate(UserProfile oProfile, PropertyValue prop)
        {
            LogManager.Info(this, "Attempt update profile {0}, up type {1}", prop.Name, ((UserProfilePropertySetType)prop.UpdateType).ToString());
            // Looks up the property by exact name in profile.Properties; UpdateProperty has
            // already found the same name on the subtype before calling here.
            var prfProperty = oProfile.Properties.ToList().FirstOrDefault(x => x.Name == prop.Name);
            // bigint returns at once, and datetime does the same further down, so neither is ever
            // changed here.
            if (prfProperty.CoreProperty.Type == "bigint")
                return;
            if (prfProperty.CoreProperty.Type == "nvarchar")
            {
                // Values are joined with '|' for this log, e.g. ["A", "B"] gives "A|B"; the count
                // check avoids Aggregate on an empty list.
                LogManager.Info(this, "Update with values {0}", prop.Values.Count == 0 ? "" : prop.Values.Aggregate((i, s) => i + "|" + s));
                // The stored value is read once before any write, and only SetIfEmpty uses it: it
                // writes only when that value is null, so an empty string, such as one left by
                // Clear, counts as set.
                Object value = oProfile[prfProperty.Name].Value;
                if (prop.UpdateType == UserProfilePropertySetType.SetIfEmpty)
                {
                    if (value == null && prop.Values.Count > 0)
                    {
                        string newValue = prop.Values.First();
                        // Only the first supplied value is stored, cut to the core property's
                        // length.
                        if (newValue.Length > prfProperty.CoreProperty.Length)
                            newValue = newValue.Substring(0, prfProperty.CoreProperty.Length);
                        oProfile[prfProperty.Name].Value = newValue;
                    }
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Overwrite)
                {
                    // Overwrite blanks first, so an empty Values list leaves an empty string;
                    // otherwise the first value, cut with Substring to CoreProperty.Length, is
                    // stored.
                    oProfile[prfProperty.Name].Value = string.Empty;
                    if (prop.Values.Count > 0)
                    {
                        string newValue = prop.Values.First();
                        if (newValue.Length > prfProperty.CoreProperty.Length)
                            newValue = newValue.Substring(0, prfProperty.CoreProperty.Length);
                        oProfile[prfProperty.Name].Value = newValue;
                    }
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Clear)
                {
                    // Clear stores an empty string, not null, and ignores Values.
                    oProfile[prfProperty.Name].Value = string.Empty;
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Append)
                {
                    // Append adds the first input value to the end of the stored text, turning a
                    // null stored value into an empty string first; with Length 10, "abcdef" plus
                    // "ghijkl" is 12 characters and is cut to "abcdefghij". With no input,
                    // FirstOrDefault gives null and the text stays as it was.
                    if (oProfile[prfProperty.Name].Value == null)
                        oProfile[prfProperty.Name].Value = string.Empty;
                    string newValue = oProfile[prfProperty.Name].Value + prop.Values.FirstOrDefault();
                    if (newValue.Length > prfProperty.CoreProperty.Length)
                        newValue = newValue.Substring(0, prfProperty.CoreProperty.Length);
                    oProfile[prfProperty.Name].Value = newValue;
                }
            }
            else if (prfProperty.CoreProperty.Type == "ntext")
            {
                LogManager.Info(this, "Update with values {0}", prop.Values.Count == 0 ? "" : prop.Values.Aggregate((i, s) => i + "|" + s));
                // ntext follows the nvarchar rules but removes every "\r\n" pair before the length
                // check, so "a\r\nb" is stored as "ab" and counts as two characters; a lone "\n"
                // is kept.
                Object value = oProfile[prfProperty.Name].Value;
                if (prop.UpdateType == UserProfilePropertySetType.SetIfEmpty)
                {
                    if (value == null && prop.Values.Count > 0)
                    {
                        string newValue = prop.Values.First();
                        newValue = newValue.Replace("\r\n", string.Empty);
                        if (newValue.Length > prfProperty.CoreProperty.Length)
                            newValue = newValue.Substring(0, prfProperty.CoreProperty.Length);
                        oProfile[prfProperty.Name].Value = newValue;
                    }
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Overwrite)
                {
                    oProfile[prfProperty.Name].Value = string.Empty;
                    if (prop.Values.Count > 0)
                    {
                        string newValue = prop.Values.First();
                        newValue = newValue.Replace("\r\n", string.Empty);
                        if (newValue.Length > prfProperty.CoreProperty.Length)
                            newValue = newValue.Substring(0, prfProperty.CoreProperty.Length);
                        oProfile[prfProperty.Name].Value = newValue;
                    }
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Clear)
                {
                    oProfile[prfProperty.Name].Value = string.Empty;
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Append)
                {
                    if (oProfile[prfProperty.Name].Value == null)
                        oProfile[prfProperty.Name].Value = string.Empty;
                    string newValue = oProfile[prfProperty.Name].Value + prop.Values.FirstOrDefault();
                    // Here the removal runs over the combined text, so line breaks already in the
                    // stored value are removed as well.
                    newValue = newValue.Replace("\r\n", string.Empty);
                    if (newValue.Length > prfProperty.CoreProperty.Length)
                        newValue = newValue.Substring(0, prfProperty.CoreProperty.Length);
                    oProfile[prfProperty.Name].Value = newValue;
                }
            }
            else
            {
                if (prfProperty.CoreProperty.Type == "datetime")
                    return;
                if (prfProperty.CoreProperty.Type == "Taxonomy")
                {
                    // Taxonomy values change only when the core property has a term set; otherwise
                    // nothing happens.
                    if (prfProperty.CoreProperty.TermSet != null)
                    {
                        ProfileValueCollectionBase values = oProfile[prfProperty.Name];
                        // Overwrite clears and then adds, Clear only clears, and Append only adds;
                        // every input value is added, not just the first, and SetIfEmpty has no
                        // effect on Taxonomy properties.
                        if ((prop.UpdateType == UserProfilePropertySetType.Overwrite) || (prop.UpdateType == UserProfilePropertySetType.Clear))
                        {
                            values.Clear();
                        }
                        if ((prop.UpdateType == UserProfilePropertySetType.Overwrite) || (prop.UpdateType == UserProfilePropertySetType.Append))
                        {
                            prop.Values.ForEach(x => values.Add(x));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Precondition: url must identify a site whose service context reaches a User Profile
        /// service; one UserProfileManager is shared by all records.
        /// </summary>
        public void Update(string url, List<UserProfileRecord> records)
        {
            // The using blocks dispose the SPSite and SPWeb when the method ends or throws.
            using (var site = new Microsoft.SharePoint.SPSite(url))
            {
                using (var web = site.OpenWeb())
                {
                    
                    //// get the userprofile service objects
                    var serviceContext = Microsoft.SharePoint.SPServiceContext.GetContext(site);
                    // profileManager stays null if the constructor throws; the error goes to
                    // OnError and the loop still runs, so each record's UserExists call then
                    // throws inside the try below and is logged as not found.
                    UserProfileManager profileManager = null;
                    
                    try
                    {
                        profileManager = new UserProfileManager(serviceContext);
                    }

                    catch (Exception e)
                    {
                        this.OnError(e);
                        
                    }

                    // ToList iterates over a copied list; a return inside this lambda only moves
                    // on to the next record.
                    records.ToList().ForEach(record =>
                    {
                        UserProfile profile= null;

                        // The lookup uses the result of FormatAccountName, while this log line
                        // shows UserName exactly as given.
                        this.WriteToLog("UPDATE_PROFILE " + record.UserName);
                       

                        //// For updating properties, it is better to sue the user profile manager to perform operation accross application


                        string profileaccountname = this.FormatAccountName(record.UserName);//// if not provide with tthe content database
                        // An unknown account and an exception during lookup both end this record
                        // with a return, so it gets no property changes and no Commit.
                        try
                        {                           

                        //// profileaccountname is syntax agnostic
                        ////the claims provider needs to be configure for the profile to resolve in the case of the claims authentication mode and classic modes with people picker
                        /// the profile may have  been imported using the UserProfileUpdate, a user profile synchro from a directory or a custom development
                        
                            
                            if (profileManager.UserExists(profileaccountname)) profile = profileManager.GetUserProfile(profileaccountname);//// retrieves the profile if it exists
                            else
                            {


                                this.WriteToLog("Unknow Account");
                                return;
                            } 
                            
                        
                           
                            
                        }
                        catch (Exception e)
                        {
                            // The catch logs the formatted name and hands the exception to OnError
                            // with a fixed message; later records still run.
                            this.WriteToLog("NOT found " + profileaccountname);
                            this.OnError("Error: account not found ", e);

                            return;
                        }


                        // Properties are applied in list order to the same profile object, so a
                        // later entry for the same name sees the changes of an earlier one before
                        // anything is saved.
                        record.Properties.ForEach(property =>
                        {
                            // Zero or one value goes straight to UpdateProperty; an empty list
                            // still has effects for operations such as replace and clear.
                            if (property.Values.Count <= 1) //// if one value or less
                            {

                                this.UpdateProperty(profile, property); //// update it

                            }
                            else
                            {
                                //// if more than one value=
                                ///they need special treatments dependending on add, update, replace...
                                if (property.UpdateType == UserProfilePropertySetType.add || //
                                property.UpdateType == UserProfilePropertySetType.update)
                                {

                                    // Each value becomes its own add call, e.g. add with ["Value
                                    // A", "Value B"] makes one call with ["Value A"], then one
                                    // with ["Value B"], so a multi-value update is carried out as
                                    // adds, not as the move done by the update case.
                                    property.Values.ForEach(val =>
                                    {

                                        this.UpdateProperty(profile, new PropertyValue { Name = property.Name, UpdateType = UserProfilePropertySetType.add, Values = new[] { val }.ToList() }

                                        );
                                    });
                                }
                                else
                                {
                                    // Other operations get the whole list in one call;
                                    // UpdateProperty then uses only the first value, except the
                                    // Taxonomy Overwrite and Append paths, which add all of them.
                                    this.UpdateProperty(profile, property);
                                }
                            }

                        });
                        // Commit runs once per found profile after all its properties; an
                        // exception from UpdateProperty or Commit is not caught here and ends
                        // Update, so later records are not processed.
                        profile.Commit(); //// keep the record's changes

                    });

                }

            }
        }

    }
}
