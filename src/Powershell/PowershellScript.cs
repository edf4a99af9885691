using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Business.Powershell
{
	/// <summary>
	/// Encapsulates a Windows PowerShell script.
	/// </summary>
	public class PowershellScript
	{
	    #region Member Variables

	    private String scriptText;

	    #endregion

	    #region Properties

	    /// <summary>
	    /// Gets or sets the scripting language statements to process.
	    /// </summary>
	    public string ScriptText {
	        get {
	            return scriptText;
	        }
	        set {
	            scriptText = value;
	        }
	    }

	    #endregion

	    #region Constructors

	    /// <summary>
	    /// Initializes a new instance of the Script class and assigns
	    /// the scripting language statements to process.
	    /// </summary>
	    /// <param name="scriptText">
	    /// The scripting language statements to process.
	    /// </param>
	    public PowershellScript(String scriptText) {
	        ScriptText = scriptText;
	    }

	    #endregion
		
		/// <summary>
		/// Each call opens and closes its own runspace, so no variables or state carry over between
		/// runs. An exception from Invoke reaches the caller.
		/// </summary>
		public Collection<PSObject> Run()
		{
			Collection<PSObject> results = null;
			using (Runspace runspace = RunspaceFactory.CreateRunspace())
			{
				runspace.Open();
				using (Pipeline pipeline = runspace.CreatePipeline())
				{
					pipeline.Commands.AddScript(ScriptText);
					results = pipeline.Invoke();
				}
				runspace.Close();
			}
			return results;
		}
	
		/// <summary>
		/// If any conversion throws, the result is null, not a partial list. Exceptions from Run
		/// itself are not caught, because Run is called before the try.
		/// </summary>
		public List<T> Run<T>(Converter<PSObject,T> convertFunction) where T:class
		{
			List<T> results=new List<T>();
			Collection<PSObject> powerShellResult = Run();
			try{
				foreach (PSObject psObj in powerShellResult){
					T converted=convertFunction.Invoke(psObj);
					results.Add(converted);
				}
			}catch(Exception){
				results=null;
			}
			return results;
		}
	}

}
