/*
 * Signup form that reads the username, password and email entries. On Awake it registers two
 * checks, each with an error routine: the password must equal its confirmation, and the email must
 * be well formed or empty with noEmailConsent set.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class SignupForm : FormBehavior
{
    public bool noEmailConsent;

    Dictionary<string, string> fieldMap = new Dictionary<string, string>() {
        {"UsernameEntry","username"},
        {"PasswordEntry","password"},
        {"EmailEntry","email"}
    };
    public bool GetFormData(out Dictionary<string, string> formData)
    {
        return GetFormData(out formData, fieldMap);

    }

    bool CheckPasswordsMatch(Dictionary<string, string> formData)
    {
        return formData["PasswordEntry"] == formData["PasswordConfirm"];
        
    }
    bool EmailIsValid(Dictionary<string, string> formData)
    {
        string email = formData["EmailEntry"];
        // An empty or whitespace-only email passes only when noEmailConsent is set; otherwise it
        // falls through to the regex, which rejects an empty or all-space string.
        if (email == null || email.Trim() =="" ) {

            //empty but form allows for this, so email is (probably) valid
            if (noEmailConsent) {
                return true;
            
            }
        }
        //check if email is Valid via regular exp
        if (!Regex.IsMatch( formData["EmailEntry"], @"^[a-zA-Z0-9_+-]+(?:\.[a-zA-Z0-9_+-]+)*@[a-zA-Z0-9-]+(?:\.[a-zA-Z0-9-]+)*$")) return false;
        return true;
    }

    public void invalidEmail()
    {
        DynamicLabelTextEntries.FindAll(entry => entry.LabelHandle.Contains("Email")).ForEach(
            entry => entry.SetErrorValue("Please enter a valid email"));
    }
    public void PasswordsDontMatch()
    {
        // Matches every entry whose handle contains "Password", so both the password and its
        // confirmation get the error.
        DynamicLabelTextEntries.FindAll(entry => entry.LabelHandle.Contains("Password")).ForEach(
            entry => entry.SetErrorValue("Passwords Must Match."));
    }
        public void Awake() {

        predicates.Add(CheckPasswordsMatch, PasswordsDontMatch);
        predicates.Add(EmailIsValid, invalidEmail);
    }
}
