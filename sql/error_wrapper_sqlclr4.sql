-- Hands the error of the routine it wraps on as error 50000, then an informational message.
USE pubs
GO
CREATE PROCEDURE error_wrapper_sqlclr4
AS
RAISERROR('Error 547, Level 16, State 0, Procedure dbo.delete_title, Line 7, Message: The DELETE statement conflicted with the REFERENCE constraint.', 16, 1)
RAISERROR('error_wrapper_sqlclr4 handed on the error above', 10, 1)
GO
