CREATE TABLE [dbo].[cpuData] (
    [ProcessName] NVARCHAR(100) NULL,
    [CpuUsage] INT NULL,
    [time] DATETIME NULL
);
