/*
 * Login form that reads only the username and password entries through the inherited form reader,
 * using its own handle-to-key map.
 */
using System.Collections.Generic;

public class LoginForm : FormBehavior
{
    Dictionary<string, string> fieldMap = new Dictionary<string, string>() {
        {"UsernameEntry","username"},
        {"PasswordEntry","password"}
    };
    public bool GetFormData(out Dictionary<string, string> formData)
    {
       return GetFormData(out formData, fieldMap);
    }
}
