/*
 * One page of results: the items, plus the total count across all pages.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Paginated<T>
{
  public int totalCount;
  public List<T> data = new List<T>();
}
