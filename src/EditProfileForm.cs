/*
 * Profile edit form that reads five entries through the inherited form reader. On Awake it
 * registers a check that the new password equals its confirmation, paired with a routine that
 * marks both of those fields when the check fails.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class EditProfileForm : FormBehavior
{
    /// <summary>
    /// Maps each entry's label handle to the key name passed to the inherited reader.
    /// </summary>
    Dictionary<string, string> fieldMap = new Dictionary<string, string>() {
        {"UsernameEntry","username"},
        {"PasswordEntry","password"},
        {"NewPassword","newpassword"},
        {"EmailEntry","email"},
        {"StatusEntry", "status"}
    };
    public bool GetFormData(out Dictionary<string, string> formData)
    {
        return GetFormData(out formData, fieldMap);

    }

    bool CheckPasswordsMatch(Dictionary<string, string> formData)
    {
        return formData["NewPassword"] == formData["PasswordConfirm"];
        
    }


    public void PasswordsDontMatch()
    {
        DynamicLabelTextEntries.FindAll(entry => entry.LabelHandle == "PasswordConfirm"|| entry.LabelHandle == "NewPassword").ForEach(
            entry => entry.SetErrorValue("Passwords Must Match."));

     
    }
    public void Awake() => predicates.Add(CheckPasswordsMatch, PasswordsDontMatch);
}
