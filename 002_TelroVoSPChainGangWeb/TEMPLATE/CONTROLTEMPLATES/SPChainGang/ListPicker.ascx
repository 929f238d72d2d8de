<%@ Control Language="C#" Inherits="TelroVo.SPChainGang.Web.UserControls.ListPicker, TelroVo.SPChainGang.Web" %>
<asp:Label ID="CaptionLabel" runat="server" AssociatedControlID="ListDropDown" />
<asp:DropDownList ID="ListDropDown" runat="server" />
