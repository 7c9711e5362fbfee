/*
 * Checks that OrganizeFormData renames fields listed in the map, gives mapped fields missing from
 * the input an empty string, and keeps unmapped fields under their own names.
 */
using System.Collections.Generic;
using Xunit;

public class FormRulesTests
{
    [Fact]
    public void OrganizeFormDataRenamesMappedFieldsFillsMissingOnesAndKeepsTheRest()
    {
        var fieldMap = new Dictionary<string, string> { { "UsernameEntry", "username" }, { "PasswordEntry", "password" } };
        var values = new Dictionary<string, string> { { "UsernameEntry", "ada" }, { "EmailEntry", "ada@example.org" } };

        var organized = FormBehavior.OrganizeFormData(fieldMap, values);

        Assert.Equal("ada", organized["username"]);
        Assert.Equal("", organized["password"]);
        Assert.Equal("ada@example.org", organized["EmailEntry"]);
        // The old name of a renamed field is dropped.
        Assert.False(organized.ContainsKey("UsernameEntry"));
    }
}
