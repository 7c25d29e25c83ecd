/*
 * Bit flags for importing HTML bodies; combine values with bitwise OR.
 */
using System;

namespace EASendMail;

[Flags]
public enum ImportHtmlBodyOptions
{
	NoOptions = 0,
	ImportLocalPictures = 1,
	ImportHttpPictures = 2,
	ImportCss = 4,
	ErrorThrowException = 8
}
