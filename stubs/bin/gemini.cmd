@REM A stand-in for the Gemini CLI's npm launcher, not the real one. ZenrilioAI only looks for this file on
@REM PATH and runs node.exe with the gemini.js beside it (node_modules\@google\gemini-cli\bundle\gemini.js).
@node "%~dp0node_modules\@google\gemini-cli\bundle\gemini.js" %*
