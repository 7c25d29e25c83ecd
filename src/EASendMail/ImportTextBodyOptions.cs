/*
 * Flags for importing text bodies; one option converts HTML to text.
 */
using System;

namespace EASendMail;

[Flags]
public enum ImportTextBodyOptions
{
	NoOptions = 0,
	ConvertHtmlToText = 1
}
