namespace Plugins.CustomTitle
{
	public static class Resource
	{
		/// <summary>
		/// The rules file written on first start: no rules yet, and an example that shows the
		/// format of one.
		/// </summary>
		public const string RuleTemplate = """
{
  "help": "Each rule names a process and a regular expression for its window titles. In a matching title the group 'document' names the document, and the optional group 'group' its group (the document when missing).",
  "rules": [],
  "exampleRule": { "processName": "notepad", "titlePattern": "^(?<document>.+) - Notepad$", "documentType": "Text document" }
}
""";
	}
}
