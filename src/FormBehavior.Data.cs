/*
 * Maps each DynamicLabelTextEntries item's LabelHandle to the value of the TextField of that name
 * in form, skipping handles the form has no TextField for.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;

public partial class FormBehavior
{
    private Dictionary<string, string> GetFormData( VisualElement form )
    {
        Dictionary<string, string> formData = new Dictionary<string, string>();

        foreach( var item in DynamicLabelTextEntries )
        {
            TextField field = form.Q<TextField>( item.LabelHandle );

            if( field != null )
            {
                formData[item.LabelHandle] = field.value;
            }
        }

        return formData;
    }
}
