<%@ WebHandler Language="C#" Class="LoginHandler" %>
