<%@ Page Language="C#" Inherits="TelroVo.SPChainGang.Web.ChainGangApplicationPages.SPChainGangWarden, TelroVo.SPChainGang.Web" %>
<%@ Register TagPrefix="wssawc" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="wssuc" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="chaingang" TagName="ListPicker" Src="~/_controltemplates/SPChainGang/ListPicker.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>SPChainGang link scans</title></head>
<body>
<form id="MainForm" runat="server">
  <h1>SPChainGang link scans</h1>
  <wssawc:ScriptLink ID="jqueryLink" runat="server" />
  <wssawc:ScriptLink ID="jqueryBlockUILink" runat="server" />
  <p>Site collection: <wssawc:SiteAdministrationSelector ID="SiteCollectionSelector" runat="server" /></p>
  <asp:Label ID="LabelMessage" runat="server" />
  <asp:Label ID="LabelErrorMessage" runat="server" CssClass="error" Visible="false" EnableViewState="false" />
  <asp:ValidationSummary ID="ValSummary" runat="server" CssClass="error" />

  <wssuc:InputFormSection ID="ScheduledScansSection" runat="server" Title="Scheduled scans" Visible="false">
    <Template_InputFormControls>
      <asp:ListBox ID="SPChainGangJobs" runat="server" ClientIDMode="Static" EnableViewState="false" Rows="6" />
      <asp:Button ID="AddJob" runat="server" Text="Add" CausesValidation="false" OnClientClick="window.location='SPChainGangWarden.aspx?JobId=New'; return false;" />
      <asp:Button ID="ModifyJob" runat="server" Text="Modify" CausesValidation="false" OnClientClick="window.location='SPChainGangWarden.aspx?JobId=' + document.getElementById('SPChainGangJobs').value; return false;" />
      <asp:Button ID="RemoveJob" runat="server" Text="Remove" CausesValidation="false" OnClick="DeleteJob" />
    </Template_InputFormControls>
  </wssuc:InputFormSection>

  <wssuc:InputFormSection ID="ReportsSection" runat="server" Title="Reports" Visible="false">
    <Template_InputFormControls>
      <asp:ListBox ID="ReportsListBox" runat="server" EnableViewState="false" Rows="6" />
      <asp:Button ID="ViewReportButton" runat="server" Text="View report" CausesValidation="false" OnClick="btnViewReport_Click" />
      <asp:HyperLink ID="ReportsListHyperlink" runat="server" Text="All reports (SPChainGang Links)" />
    </Template_InputFormControls>
  </wssuc:InputFormSection>

  <wssuc:InputFormSection ID="ScanTitleSection" runat="server" Title="Scan title" Visible="false">
    <Template_InputFormControls>
      <wssawc:InputFormTextBox ID="NewScanTitle" runat="server" />
      <wssawc:InputFormRequiredFieldValidator ID="ReqValNewScanTitle" runat="server" ControlToValidate="NewScanTitle" ErrorMessage="Enter a title for the scan." Text="*" />
    </Template_InputFormControls>
  </wssuc:InputFormSection>

  <wssuc:InputFormSection ID="JobDetailsSection" runat="server" Title="Scan details" Visible="false">
    <Template_InputFormControls>
      <p><wssawc:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Title: " /><wssawc:EncodedLiteral ID="LabelJobTitle" runat="server" /></p>
      <p>Web application: <asp:Label ID="LabelWebApplication" runat="server" /></p>
      <p>Last run: <asp:Label ID="LabelLastRunTime" runat="server" /></p>
      <p>Enabled: <asp:Label ID="LabelEnabled" runat="server" /></p>
      <p>Schedule: <asp:Label ID="LabelSchedule" runat="server" /></p>
    </Template_InputFormControls>
  </wssuc:InputFormSection>

  <wssuc:InputFormSection ID="EmailsSection" runat="server" Title="Notification e-mails" Visible="false">
    <Template_InputFormControls>
      <wssawc:InputFormTextBox ID="NotificationEmails" runat="server" />
    </Template_InputFormControls>
  </wssuc:InputFormSection>

  <wssuc:InputFormSection ID="ConfigureScanSection" runat="server" Title="Configuration list" Visible="false">
    <Template_InputFormControls>
      <chaingang:ListPicker ID="ConfigurationListPicker" runat="server" />
      <asp:HyperLink ID="CreateConfigurationListHyperlink" runat="server" Text="Create a configuration list" NavigateUrl="{0}/_layouts/new.aspx?FeatureId={1}&amp;ListTemplate={2}" />
    </Template_InputFormControls>
  </wssuc:InputFormSection>

  <wssuc:InputFormSection ID="ScanModeSection" runat="server" Title="Mode" Visible="false">
    <Template_InputFormControls>
      <asp:DropDownList ID="ConfigureScanMode" runat="server" />
    </Template_InputFormControls>
  </wssuc:InputFormSection>

  <wssuc:InputFormSection ID="ScanServerSection" runat="server" Title="Server" Visible="false">
    <Template_InputFormControls>
      <asp:DropDownList ID="ServersList" runat="server" />
    </Template_InputFormControls>
  </wssuc:InputFormSection>

  <wssuc:InputFormSection ID="SectionScheduleType" runat="server" Title="Schedule type" Visible="false">
    <Template_InputFormControls>
      <asp:Panel ID="RegularSchedulePanel" runat="server">
        <asp:RadioButton ID="RadioButtonSPYearlySchedule" runat="server" GroupName="ScheduleType" AutoPostBack="true" Text="Yearly" />
        <asp:RadioButton ID="RadioButtonSPMonthlySchedule" runat="server" GroupName="ScheduleType" AutoPostBack="true" Text="Monthly" />
        <asp:RadioButton ID="RadioButtonSPWeeklySchedule" runat="server" GroupName="ScheduleType" AutoPostBack="true" Text="Weekly" />
        <asp:RadioButton ID="RadioButtonSPDailySchedule" runat="server" GroupName="ScheduleType" AutoPostBack="true" Text="Daily" />
        <asp:RadioButton ID="RadioButtonSPHourlySchedule" runat="server" GroupName="ScheduleType" AutoPostBack="true" Text="Hourly" />
        <asp:RadioButton ID="RadioButtonSPMinutesSchedule" runat="server" GroupName="ScheduleType" AutoPostBack="true" Text="Minutes" />
      </asp:Panel>
      <asp:RadioButton ID="RadioButtonSPOneTimeSchedule" runat="server" GroupName="ScheduleType" AutoPostBack="true" Text="One time" />
    </Template_InputFormControls>
  </wssuc:InputFormSection>

  <wssuc:InputFormSection ID="SectionScheduleSettings" runat="server" Title="Schedule" Visible="false">
    <Template_InputFormControls>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">Begin month <asp:DropDownList ID="DDLBeginMonth" runat="server"><asp:ListItem>1</asp:ListItem><asp:ListItem>2</asp:ListItem><asp:ListItem>3</asp:ListItem><asp:ListItem>4</asp:ListItem><asp:ListItem>5</asp:ListItem><asp:ListItem>6</asp:ListItem><asp:ListItem>7</asp:ListItem><asp:ListItem>8</asp:ListItem><asp:ListItem>9</asp:ListItem><asp:ListItem>10</asp:ListItem><asp:ListItem>11</asp:ListItem><asp:ListItem>12</asp:ListItem></asp:DropDownList></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">Begin day <wssawc:InputFormTextBox ID="TxtBeginDay" runat="server" Text="1" /></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">Begin day of week <asp:DropDownList ID="DDLBeginDayOfWeek" runat="server"><asp:ListItem>Sunday</asp:ListItem><asp:ListItem>Monday</asp:ListItem><asp:ListItem>Tuesday</asp:ListItem><asp:ListItem>Wednesday</asp:ListItem><asp:ListItem>Thursday</asp:ListItem><asp:ListItem>Friday</asp:ListItem><asp:ListItem>Saturday</asp:ListItem></asp:DropDownList></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">Begin hour <wssawc:InputFormTextBox ID="TxtBeginHour" runat="server" Text="0" /></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">Begin minute <wssawc:InputFormTextBox ID="TxtBeginMinute" runat="server" Text="0" /></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">Begin second <wssawc:InputFormTextBox ID="TxtBeginSecond" runat="server" Text="0" /></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">End month <asp:DropDownList ID="DDLEndMonth" runat="server"><asp:ListItem>1</asp:ListItem><asp:ListItem>2</asp:ListItem><asp:ListItem>3</asp:ListItem><asp:ListItem>4</asp:ListItem><asp:ListItem>5</asp:ListItem><asp:ListItem>6</asp:ListItem><asp:ListItem>7</asp:ListItem><asp:ListItem>8</asp:ListItem><asp:ListItem>9</asp:ListItem><asp:ListItem>10</asp:ListItem><asp:ListItem>11</asp:ListItem><asp:ListItem>12</asp:ListItem></asp:DropDownList></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">End day <wssawc:InputFormTextBox ID="TxtEndDay" runat="server" Text="1" /></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">End day of week <asp:DropDownList ID="DDLEndDayOfWeek" runat="server"><asp:ListItem>Sunday</asp:ListItem><asp:ListItem>Monday</asp:ListItem><asp:ListItem>Tuesday</asp:ListItem><asp:ListItem>Wednesday</asp:ListItem><asp:ListItem>Thursday</asp:ListItem><asp:ListItem>Friday</asp:ListItem><asp:ListItem>Saturday</asp:ListItem></asp:DropDownList></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">End hour <wssawc:InputFormTextBox ID="TxtEndHour" runat="server" Text="0" /></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">End minute <wssawc:InputFormTextBox ID="TxtEndMinute" runat="server" Text="0" /></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">End second <wssawc:InputFormTextBox ID="TxtEndSecond" runat="server" Text="0" /></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">Interval (minutes) <wssawc:InputFormTextBox ID="TxtInterval" runat="server" Text="5" /></asp:PlaceHolder></asp:Panel>
      <asp:Panel runat="server"><asp:PlaceHolder runat="server">Time (yyyy-MM-dd HH:mm:ss) <wssawc:DateTimeControl ID="DTCTime" runat="server" /></asp:PlaceHolder></asp:Panel>
      <wssuc:InputFormSection ID="ScheduleValidator" runat="server" Title="">
        <Template_InputFormControls>
          <asp:CustomValidator ID="ScheduleLogicValidator" runat="server" OnServerValidate="ScheduleValidator_Validate" ErrorMessage="The schedule is not valid." CssClass="error" />
        </Template_InputFormControls>
      </wssuc:InputFormSection>

      <wssuc:InputFormSection ID="EmptyScheduleMessage" runat="server" Title="" Description="Choose a schedule type." Visible="false" />
    </Template_InputFormControls>
  </wssuc:InputFormSection>

  <wssuc:ButtonSection ID="Buttons" runat="server" Visible="false">
    <Template_Buttons>
      <asp:Button ID="BtnEditJob" runat="server" Text="Save" OnClick="BtnSaveJob_Click" />
      <asp:Button ID="BtnExecute" runat="server" Text="Run now" OnClick="BtnExecute_Click" Visible="false" />
      <asp:Button ID="BtnDelete" runat="server" Text="Delete" OnClick="BtnDelete_Click" Visible="false" />
      <asp:HyperLink ID="CancelLink" runat="server" NavigateUrl="SPChainGangWarden.aspx" Text="Cancel" />
    </Template_Buttons>
  </wssuc:ButtonSection>
</form>
</body>
</html>
