/*
 * Gathers the values of a named form element after two validation stages: each
 * DynamicLabelTextEntry on the same GameObject marked RequiredField must have a value, and then
 * each registered predicate must accept the raw data. A failing stage reports through the entries'
 * error text or the predicate's FormReaction, sets formData to null and returns false. OnEnable
 * fills the entry list, so it must run before GetFormData or RegisterSubmitFunction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public partial class FormBehavior : MonoBehaviour
{
    protected List<DynamicLabelTextEntry> DynamicLabelTextEntries = new List<DynamicLabelTextEntry>();

    private VisualElement                 form;
            public string                       formName;

    public Dictionary<Predicate, FormReaction> predicates = new Dictionary<Predicate, FormReaction>();

    private void OnEnable()
    {
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        form = root.Q<VisualElement>( formName );
        
        DynamicLabelTextEntries.AddRange( GetComponents<DynamicLabelTextEntry>() );
    }

    public bool GetFormData( out Dictionary<string, string> formData,
                             Dictionary<string, string>? organization = null )
    {
        bool failedGuard = false;

        formData = new Dictionary<string, string>();

        // All entries are checked before returning, so every empty required field shows its error
        // at once.
        foreach( var item in DynamicLabelTextEntries )
        {
            if( item.RequiredField && !item.HasValue() )
            {
                item.RequiredError();
                failedGuard = true;
            }
        }

        if( failedGuard )
        {
            formData = null;
            return !failedGuard;
        }    

        var rawData = GetFormData( form );

        // Predicates run only after the required check passes, and all of them run, so several
        // reactions can fire together.
        foreach ( var predicate in predicates )
        {
            if( !predicate.Key( rawData ) )
            {
                predicate.Value?.Invoke();
                failedGuard = true;
            }
        }

        if ( failedGuard )
        {
            formData = null;
            return !failedGuard;
        }

        formData = ( organization == null ) ? rawData : OrganizeFormData( organization, rawData );
        return !failedGuard;
    }

    /// <summary>
    /// Renames keys with fieldMap (old name to new name) and keeps unmapped keys unchanged. For
    /// example, fieldMap {email: user_email} with values {email: a, name: b} gives {user_email: a,
    /// name: b}. A mapped key missing from values yields an empty string, and Add throws if two
    /// keys end up with the same name.
    /// </summary>
    public static Dictionary<string, string> OrganizeFormData( Dictionary<string, string> fieldMap,
                                                               Dictionary<string, string> values )
    {
        Dictionary<string, string> values2 = new Dictionary<string, string>();

        foreach ( KeyValuePair<string, string> keyValuePair in fieldMap )
        {
            string value = values.ContainsKey( keyValuePair.Key ) ? values[keyValuePair.Key] : "";
            values2.Add(keyValuePair.Value, value);
        }

        foreach ( KeyValuePair<string, string> keyValuePair in values )
        {
            if ( !fieldMap.ContainsKey( keyValuePair.Key ) )
            {
                values2.Add( keyValuePair.Key, keyValuePair.Value );
            }
        }

        return values2;
    }

    public void RegisterSubmitFunction( SubmitFunction submitFunction )
    {
        DynamicLabelTextEntries.ForEach( input => input.RegisterSubmit( submitFunction ) );
    }

    public delegate void FormReaction();
    public delegate bool Predicate(Dictionary<string,string> formData);
    public delegate void SubmitFunction();
}
