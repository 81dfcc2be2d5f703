// Stand-in for the host program's client session object, which the host hands to
// UniClientConnection.US and which can't be had here. It holds the session's properties and its
// layout library (stdLib) in memory, with only the members that UniClientConnection calls;
// whoever plays the host (a test, the example) fills them through Properties and AddLayout.
using System.Collections.Generic;
using System.Linq;

namespace Stubs
{
    public class UniSession
    {
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public UniStdLib stdLib = new UniStdLib();

        public object GetProp(ref object name, ref object defaultValue)
        {
            object value;
            return Properties.TryGetValue((string)name, out value) ? value : defaultValue;
        }

        public void RemoveProp(string name)
        {
            Properties.Remove(name);
        }

        public void AddProp(object value, string name)
        {
            Properties.Add(name, value);
        }
    }

    /// <summary>
    /// The host's layout library: a layout of branch type 0 is the module's, any other a
    /// sub-module's.
    /// </summary>
    public class UniStdLib
    {
        class Layout
        {
            public int ID, UserMode, BranchType;
            public string Name, Type, Text;
        }

        List<Layout> Layouts = new List<Layout>();

        public int AddLayout(string name, string type, int userMode, int branchType, string text)
        {
            Layouts.Add(new Layout { ID = Layouts.Count + 1, Name = name, Type = type, UserMode = userMode, BranchType = branchType, Text = text });
            return Layouts.Count;
        }

        Layout Find(string name, string type, int userMode, int branchType)
        {
            return Layouts.FirstOrDefault(x => x.Name == name && x.Type == type && x.UserMode == userMode && x.BranchType == branchType);
        }

        public string GetLayout(string name, string type, int userMode)
        {
            var layout = Find(name, type, userMode, 0);
            return layout == null ? null : layout.Text;
        }

        public int checkLayoutExistEx(string name, string type, int userMode, int branchType)
        {
            var layout = Find(name, type, userMode, branchType);
            return layout == null ? 0 : layout.ID;
        }

        public string getLayoutOnId(int id, string name, string type)
        {
            return Layouts.Where(x => x.ID == id && x.Name == name && x.Type == type).Select(x => x.Text).FirstOrDefault();
        }
    }
}
