namespace TIProfile
{
  /// <summary>Contains named object components</summary>
  public class Section
  {
    internal System.Collections.ArrayList list;
    // Names of components set to null since the last load or save; Save sends them with no data.
    private System.Collections.ArrayList removed = new System.Collections.ArrayList();
    private string name;
    private bool modified;
    private bool loaded;
    private bool noSave;
    private bool tiUserPages;

    /// <summary>Creates settings section with some custom name.</summary>
    /// <param name="name">Custom section name</param>
    public Section(string name, bool tiUserPages)
    {
      this.tiUserPages = tiUserPages;
      this.name = name;
      list = new System.Collections.ArrayList();
      this.loaded = false;
    }

    /// <summary>Creates settings section that belongs to Page</summary>
    /// <param name="page">Page object</param>
    public Section(System.Web.UI.Page page, bool tiUserPages)
    {
      this.tiUserPages = tiUserPages;
      name = page.ToString();
      list = new System.Collections.ArrayList();
      loaded = false;
    }

    /// <summary>Creates settings section that belongs to certain Control
    /// placed on the Page.</summary>
    /// <param name="control">Control object</param>
    public Section(System.Web.UI.Control control, bool tiUserPages)
    {
      this.tiUserPages = tiUserPages;
      // The name is the page name, a dot and the control ID, so each control on a page gets its
      // own section.
      name = control.Page.ToString() + '.' + control.ID;
      list = new System.Collections.ArrayList();
      loaded = false;
    }

    /// <summary>Returns name of the section</summary>
    public string Name
    {
      get { return name; }
    }

    /// <summary>Check if any of components was changed</summary>
    public bool Modified
    {
      get { return modified; }
    }

    /// <summary>Returns the number of loaded components</summary>
    public int Count
    {
      get
      {
        if (!loaded)
          InternalLoad();
        return list.Count;
      }
    }

    public bool NoSave
    {
      get { return noSave; }
    }

    public void NoLoad()
    {
      // Marks the section as loaded without calling the service, so it starts empty.
      loaded = true;
    }

    // Finds the component by name

    private Component Find(string componentName)
    {
      for (int i = 0; i < list.Count; i++)
      {
        Component c = (Component)list[i];
        // Ordinal match and the first hit wins.
        if (c.name == componentName) 
          return c;
      }
      return null;
    }

    /// <summary>Return a component by an index</summary>
    public object this[int componentIndex]
    {
      get
      {
        if (!loaded)
          InternalLoad();
        Component c = (Component)list[componentIndex];
        return c.GetObject();
      }
    }

    /// <summary>Set or get a component by a name</summary>
    public object this[string componentName]
    {
      get
      {
        if (!loaded)
          InternalLoad();
        if (string.IsNullOrEmpty(componentName))
          return null;
        Component c = Find( componentName);
        if (c == null)
          return null;
        return c.GetObject();
      }
      set
      {
        // The name is checked before loading, so an empty name never triggers a service call.
        if (string.IsNullOrEmpty(componentName))
          return;
        if (!loaded)
          InternalLoad();
        Component c = Find(componentName);
        if (c == null)
        {
          if (value != null)
          {
            removed.Remove(componentName);
            new Component(this, componentName, value);
            modified = true;
          }
        }
        else
        {
          if (value != null)
          {
            c.SetObject(value);
            // The section flag only turns on here and is turned off by loading or saving.
            modified = modified || c.modified;
          }
          else
          {
            list.Remove(c);
            removed.Add(componentName);
            modified = true;
          }
        }
      }
    }

    /// <summary>Returns a component from the section or the default value if it is missing.</summary>
    /// <param name="componentName">The name of the component.</param>
    /// <param name="defaultValue">The default value.</param>
    public object GetComponent(string componentName, object defaultValue)
    {
      object o = this[componentName];
      if (o == null)
        return defaultValue;
      else
        return o;
    }
    public int GetComponent(string componentName, int defaultValue)
    {
      object o = this[componentName];
      if (o == null)
        return defaultValue;
      else
        return (int)o;
    }
    public string GetComponent(string componentName, string defaultValue)
    {
      object o = this[componentName];
      if (o == null)
        return defaultValue;
      else
        return (string)o;
    }



    // Reads section with all components from SystemSettings
    private void InternalLoad()
    {
      // Clears first, so a reload drops every unsaved change held in memory.
      list.Clear();
      removed.Clear();
      // Stays false if the service call or its reply fails, so the next access calls the service again.
      loaded = false;
      object n = null;
      object d = null;
      TrafInsp.TIIdentity.Current.TIService().GetProfileSection(tiUserPages, name, out n, out d, out noSave);
      if ((n != null) && (d != null))
      {
        string[] names = (string[])n;
        object[] data = (object[])d;
        // Each name pairs with the data entry at the same index, so a length mismatch means the
        // reply cannot be trusted.
        if (names.Length != data.Length)
          throw new System.Exception("GetProfileSection() - Incorrect data");
        for (int i = 0; i < names.Length; i++)
        {
          byte[] componentData = (byte[])data[i];
          // Null or empty entries are skipped, so such a name reads back as missing (null).
          if ((componentData != null) && (componentData.Length > 0))
            new Component(this, names[i], componentData);
        }
        modified = false;
      }
      // No names or no data is an empty section, loaded too, so components set before saving are kept.
      loaded = true;
    }

    /// <summary>Reloads the section.</summary>
    public void Reload()
    {
      InternalLoad();
    }

    /// <summary>Saves the section if it was changed.</summary>
    public void Save()
    {
      // NoSave comes from the service on load and blocks every save of this section.
      if (noSave || !modified)
        return;
      InternalSave();
    }

    // Saves the whole section into SystemSettings

    private void InternalSave()
    {
      // Cleared before the empty check, so an empty section still counts as saved.
      modified = false;
      if (list.Count == 0 && removed.Count == 0)
        return;
      string[] names = new string[list.Count + removed.Count];
      object[] data = new object[list.Count + removed.Count];
      // Only changed components are sent. With 5 components of which 2 changed, both arrays shrink
      // from 5 to 2.
      int j = 0;
      for (int i = 0; i < list.Count; i++)
      {
        Component c = (Component)list[i];
        if (c.modified)
        {
          names[j] = c.name;
          data[j] = c.data;
          c.modified = false;
          j++;
        }
      }
      // A removed component is sent with empty data, which a load reads back as missing.
      foreach (string r in removed)
      {
        names[j] = r;
        data[j] = new byte[0];
        j++;
      }
      removed.Clear();
      System.Array.Resize<string>(ref names, j);
      System.Array.Resize<object>(ref data, j);
      // Nothing is sent when no single component is flagged.
      if (names.Length != 0)
        TrafInsp.TIIdentity.Current.TIService().SetProfileSection(tiUserPages, name, names, data);
    }

    /// <summary>Resets all components to defaults and deletes them from the system settings</summary>
    public void ResetToDefault()
    {
      list.Clear();
      modified = false;
      // The service copy is cleared first, so the reload brings back only defaults.
      TrafInsp.TIIdentity.Current.TIService().ClearProfile(tiUserPages, name, "");
      InternalLoad();
    }
  }
}
