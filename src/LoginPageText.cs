/*
 * Holds the fixed English strings for the login screen as static fields, so any code can read or
 * reassign them without an instance.
 */
using UnityEngine;

public class LoginPageText : MonoBehaviour {
    public static string Title = "Welcome to MeltaFen Toys Digital";
    public static string rememberUser = "Remember Me";
    public static string recoveryLink = "Forgot Password";
    public static string login = "Login";
    public static string creationPrompt = "Don't have an account?";
    public static string creationLink = "Create One.";
    public static string usernameLabel = "Username";
    public static string passwordLabel = "Password";

}
