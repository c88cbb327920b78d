<%@ WebHandler Language="C#" Class="ServerListHandler" %>
