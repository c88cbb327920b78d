<%@ WebHandler Language="C#" Class="BuDanHandler" %>
