/*
 * Carries an alert's message, extra data, severity level and abort flag.
 */
using UnityEngine;

public class AlertDto
{
  public string message;
  public string data;
  public ToasterFactory.AlertLevel level;
  public bool abort;
}
