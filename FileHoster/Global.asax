<%@ Application Codebehind="src\Global.asax.cs" Inherits="FileHoster.WebApiApplication" Language="C#" %>
