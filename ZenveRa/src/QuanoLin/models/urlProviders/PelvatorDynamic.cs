/*
 * Holds settings for a dynamic URL provider: a unique value, a list of element strings, one
 * condition shared by all, and a browser string. Every setter throws ArgumentNullException on
 * null, while the fields start unset until assigned.
 */
using System;
using System.Collections.Generic;

namespace QuanoLin.models.urlProviders;

/// <summary>
/// コンディション定義
/// </summary>
public class PelvatorCondition {
  private string _findKey;
  public string FindKey {
    // The stored key keeps its original case, but each read lowercases it, so a key set as "Title"
    // is read back as "title".
    get => _findKey.ToLower();
    set => _findKey = value ?? throw new ArgumentNullException(nameof(value));
  }
  /// <summary>
  /// Each string key maps to its own list of string values.
  /// </summary>
  private Dictionary<string, List<string>> _conditionWithValues;
  public Dictionary<string, List<string>> ConditionWithValues {
    get => _conditionWithValues;
    set => _conditionWithValues = value ?? throw new ArgumentNullException(nameof(value));
  }
}

public class PelvatorDynamic {
  private string _uniqueValue;
  public string UniqueValue {
    get => _uniqueValue;
    set => _uniqueValue = value ?? throw new ArgumentNullException(nameof(value));
  }
  
  private List<string> _pelvatorConditionFindSpecificElement;
  public List<string> PelvatorConditionFindSpecificElement {
    get => _pelvatorConditionFindSpecificElement;
    set => _pelvatorConditionFindSpecificElement = value ?? throw new ArgumentNullException(nameof(value));
  }
  
  private PelvatorCondition _pelvatorConditionForAll;
  public PelvatorCondition PelvatorConditionForAll {
    get => _pelvatorConditionForAll;
    set => _pelvatorConditionForAll = value ?? throw new ArgumentNullException(nameof(value));
  }

  private string _browser;
  public string Browser {
    get => _browser;
    set => _browser = value ?? throw new ArgumentNullException(nameof(value));
  }
}
