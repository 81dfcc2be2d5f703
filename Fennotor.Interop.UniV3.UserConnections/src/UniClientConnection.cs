using System.Data.SqlClient;
using Microsoft.CSharp.RuntimeBinder;
using Fennotor.Common.Utils.ObjectExtensions;


namespace Fennotor.Interop.UniV3.UserConnections
{
   /// <summary>
   /// Wraps the client session object held in US. Session values are read through dynamic calls on
   /// it.
   /// </summary>
   public class UniClientConnection : ClientConnection, IUniClientConnection
   {

      public virtual dynamic US
      {
         get;
         set;
      }

      public override bool Connect()
      {
         if (!base.Connect())
         {
            return false;
         }
                  
         return true;
      }

      /// <summary>
      /// Retrieves a property from the Uniconomy Client Session.
      /// </summary>
      /// <returns>The property.</returns>
      /// <param name="name">The Name of the property.</param>
      /// <param name="defaultValue">The default value if the property isn't present in the session.</param>
      public object GetProp(string name, object defaultValue)
      {
         // The session call takes its arguments by ref, so the name is first put into an object
         // local.
         object propName = name;
         return US.GetProp(ref propName, ref defaultValue);
      }

      /// <summary>
      /// Retrieves a property from the Uniconomy Client Session.
      /// </summary>
      /// <typeparam name="T">The type of the property</typeparam>
      /// <param name="name">The name of the property.</param>
      /// <param name="defaultvalue">The default value if the property isn't present in the session.</param>
      public T GetProp<T>(string name, object defaultvalue)
      {
         // Converts the raw session value to T. A default value that gets returned goes through
         // the same conversion.
         return GetProp(name, defaultvalue).To<T>();
      }

      public bool IsAdmin
      {
         // Any non-zero value counts as admin. A missing property reads as 0, so the user is not
         // admin.
         get { return GetProp<int>("isadmin", 0) != 0; }
      }

      public int UniUserID
      {
         get { return GetProp<int>("User_ID", -1); }
      }

      public string UniUserName
      {
         get
         {
            string UserName = GetProp<string>("User_Name", "");
            // An empty or missing session name falls back to a database lookup by UniUserID.
            if (UserName.Length < 1)
            {
               UserName = GetSQLDefault<string>("SELECT TOP 1 Name FROM uniadmin..adm_User WHERE ID = @1", "", UniUserID);
               // Only a found name is written back to the session, so later reads skip the query.
               // An empty result is not stored.
               if (UserName.Length > 0)
               {
                  US.RemoveProp("User_Name");
                  US.AddProp(UserName, "User_Name");
               }
            }
            return UserName;
         }
      }

      public override int ModuleID
      {
         get
         {
            try
            {
               // Read through GetProp above, as the session's GetProp takes its arguments by ref
               // and is not generic. If the session object lacks GetProp, the binder throws and
               // -1 is returned instead.
               return GetProp<int>("module_id", -1);
            }
            catch (RuntimeBinderException)
            {
               return -1;
            }
         }

         // Assigned values are discarded, so reads always come from the session.
         set
         {
         }
      }

      public override int SubModuleID
      {
         get
         {
            try
            {
               return GetProp<int>("submodule_id", -1);
            }
            catch (RuntimeBinderException)
            {
               return -1;
            }
         }

         set
         {
         }
      }

      public int EmployeeRef
      {
         get
         {
            // Returns 0 when no employee row is linked to the user.
            return GetSQLDefault<int>("SELECT TOP 1 EmployeeNumber FROM tl_Employee WHERE adm_UserRef = @1", 0, UniUserID);
         }
      }

      public bool IsEmployeeLocked
      {
         get
         {
            return GetSQLDefault<bool>("SELECT TOP 1 LockEmployeeToUser FROM tl_Employee WHERE adm_UserRef = @1", false, UniUserID);
         }
      }

      public string GetLayout(string name, string type, int userMode = -1, int branchType = -1)
      {
         // A negative argument means the value is taken from the session.
         if (userMode < 0)
         {
            userMode = ModuleID;
         }
         if (branchType < 0)
         {
            branchType = SubModuleID;
         }
         // Sub-module 0 goes straight to the module-level layout.
         if (branchType == 0)
         {
            return US.stdLib.GetLayout(name, type, userMode);
         }
         int LayoutID = US.stdLib.checkLayoutExistEx(name, type, userMode, branchType);
         // A positive ID means a sub-module layout exists. Otherwise the module-level layout is
         // used.
         if (LayoutID > 0)
         {                        
            return US.stdLib.getLayoutOnId(LayoutID, name, type);
         }
         return US.stdLib.GetLayout(name, type, userMode);
      }


   }

}
