/*
 * Shared file names, folder names, UI labels and Windows service batch-script templates. Each of
 * the four script templates uses {0} for the executable name without .exe and {1} for the service
 * name. They contain no other braces, so string.Format can fill them; any literal brace added
 * later would need doubling.
 */
namespace Torlero.CSharp.Common.Other
{
	//存放常量类
	public class Constants
	{
		public const string C_BrokerSqlFileName = "startBroker.sql";
		public const string C_DbConnstringFormat = "server=@Server;uid=@UserName;pwd=@Pwd;database=@DB;Timeout=30";
		public const string C_ConfigFileName = "config.xml";
		public const string C_UIConfigFileName = "uIConfig.xml";
		public const string C_VersionConfigFileName = "versionConfig.xml";
		public const string C_ProductInfoFileName = "productInfo.xml";
		public const int C_MaxCmdCount = 1048576;
		public const int C_MaxConnectCounts = 256;
		public const int C_MaxTansferDataSize = 2048;
		public const string C_CreateServiceBatName = "create.bat";
		public const string C_CreateAndStartServiceBatName = "install.bat";
		public const string C_StopAndDeleteServiceBatName = "uninstall.bat";
		public const string C_RestartServiceBatName = "restart.bat";
		/// <summary>
		/// Relative paths resolve against the current working directory, not necessarily the
		/// executable's folder.
		/// </summary>
		public const string C_CompanyLogoRelativeName = "./companyLogo.ico";
		public const string C_LogoRelativeName = "./logo.ico";
		public const string C_ShortCutMapFileName = "shortCutMap";
		/// <summary>
		/// Chinese text meaning "not selected".
		/// </summary>
		public const string C_NotSelectStr = "未选择";
		/// <summary>
		/// Matches strings made only of CJK characters from U+4E00 to U+9FA5; the {0,} count also
		/// lets the empty string match.
		/// </summary>
		public const string C_RegexForChineseCharacter = "^[一-龥]{0,}$";
		public const string C_BatchFolderName = "Batch";
		public const string C_DataFolderName = "Data";
		public const string C_DataSqlFolderName = "DataSql";
		public const string C_CacheFolderName = "Cache";
		public const string C_ImageFolderName = "Image";
		public const string C_ProductNameLabel = "产品：";
		public const string C_VersionLabel = "版本：";
		public const string C_CopyrightLabel = "版权：";
		public const string C_CompanyNameLabel = "公司：";
		/// <summary>
		/// Create-only script. If sc query finds the service, it is stopped and deleted first, and
		/// then sc create registers it. %~dp0 is the script's own folder ending in a backslash, so
		/// binpath points to the executable one folder up. sc requires the space after binpath=.
		/// Doubled quotes in this verbatim string become single quotes in the script.
		/// </summary>
		public const string C_CreateStr = @"@echo off

                                        @set ""excuteFile={0}.exe""
                                        @set curdir=%~dp0
                                        @set ""serviceName={1}""
                                        @set ""err=%errorlevel%""

                                        @echo Now install %serviceName%...
                                        @sc query %serviceName% >nul 2>nul && goto stopDelete || goto createStart

                                        :stopDelete
                                        @sc stop %serviceName% >nul 2>nul
                                        @sc delete %serviceName% >nul 2>nul

                                        :createStart
                                        sc create %serviceName% binpath= ""%curdir%..\%excuteFile%""

                                        @echo Create complete!
                                        @pause";

		/// <summary>
		/// Same steps as the create script, then starts the service and sets start= auto so it
		/// starts with Windows; sc also needs the space after start=.
		/// </summary>
		public const string C_InstallStr = @"@echo off

                                         @set ""excuteFile={0}.exe""
                                         @set curdir=%~dp0
                                         @set ""serviceName={1}""
                                         @set ""err=%errorlevel%""
                                         
                                         @echo Now install %serviceName%...
                                         @sc query %serviceName% >nul 2>nul && goto stopDelete || goto createStart
                                         
                                         :stopDelete
                                         @sc stop %serviceName% >nul 2>nul
                                         @sc delete %serviceName% >nul 2>nul
                                         
                                         :createStart
                                         sc create %serviceName% binpath= ""%curdir%..\%excuteFile%""
                                         sc start %serviceName%
                                         sc config %serviceName% start= auto
                                         
                                         @echo Install complete!
                                         @pause";

		/// <summary>
		/// If the service exists, taskkill /F /T force-ends the executable and its child processes
		/// before sc delete; otherwise it prints a failure message. Both branches reach end, which
		/// waits for a key and exits.
		/// </summary>
		public const string C_UninstallStr = @"@echo off

                                           @set ""excuteFile={0}.exe""
                                           @set curdir=%~dp0
                                           @set ""serviceName={1}""
                                           @set ""err=%errorlevel%""

                                           @echo Now uinstall %serviceName%...
                                           @sc query %serviceName% >nul 2>nul && goto delete || goto echoEnd

                                           :delete
                                           @taskkill /F /IM %excuteFile% /T
                                           @sc delete %serviceName% >nul 2>nul
                                           @echo Uinstall complete! && goto end

                                           :echoEnd
                                           @echo Service does not exist! Uinstall failed. && goto end

                                           :end
                                           @pause
                                           exit";

		public const string C_RestartStr = @"@echo off
                                         @set /a sec=2
                                         
                                         @set ""excuteFile={0}.exe""
                                         @set curdir=%~dp0
                                         @set ""serviceName={1}""
                                         @set ""err=%errorlevel%""
                                         
                                         @echo Now uinstall %serviceName%...
                                         @sc query %serviceName% >nul 2>nul && goto delete || goto echoEnd1
                                         
                                         :delete
                                         @taskkill /F /IM %excuteFile% /T
                                         @sc delete %serviceName% >nul 2>nul
                                         @echo Uinstall complete! && goto end1
                                         
                                         :echoEnd1
                                         @echo Service does not exist! Uinstall failed. && goto end1
                                         
                                         :end1
                                         @rem @pause
                                         
                                         call :delay %sec%
                                         
                                         @echo Now install %serviceName%...
                                         @sc query %serviceName% >nul 2>nul && goto stopDelete || goto createStart
                                         
                                         :stopDelete
                                         @sc stop %serviceName% >nul 2>nul
                                         @sc delete %serviceName% >nul 2>nul
                                         
                                         :createStart
                                         sc create %serviceName% binpath= ""%curdir%..\%excuteFile%""
                                         sc start %serviceName%
                                         sc config %serviceName% start= auto
                                         
                                         @echo Install complete!
                                         @rem @pause
                                         exit
                                         
                                         :delay
                                         @echo Wscript.Sleep Wscript.Arguments(0) * 1000 > Delay.vbs
                                         Delay.vbs %1
                                         @del /q Delay.vbs
                                         goto :eof";
	}
}
