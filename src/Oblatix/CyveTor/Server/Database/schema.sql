-- Applied at every start: every statement leaves existing tables and rows alone.
CREATE TABLE IF NOT EXISTS Users (
  UserId INTEGER PRIMARY KEY AUTOINCREMENT,
  UserType TEXT NOT NULL,
  UserKey TEXT NOT NULL,
  Username TEXT,
  DisplayName TEXT NOT NULL,
  Email TEXT,
  FirstName TEXT,
  LastName TEXT,
  Password TEXT,
  Token TEXT,
  CookieSecret TEXT,
  LockSecret TEXT,
  PasswordResetSecret TEXT,
  PasswordResetDate TEXT,
  MailError TEXT,
  PrimaryTeamId INTEGER,
  ViewKey TEXT,
  FlagsValue INTEGER NOT NULL DEFAULT 0,
  IdentityProviderType INTEGER NOT NULL DEFAULT 0,
  Deleted INTEGER NOT NULL DEFAULT 0,
  Archived INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Settings (
  Scope TEXT NOT NULL,
  ScopeId TEXT NOT NULL,
  Key TEXT NOT NULL,
  Value TEXT NOT NULL,
  PRIMARY KEY (Scope, ScopeId, Key)
);

CREATE TABLE IF NOT EXISTS ServerRoles (
  RoleId TEXT PRIMARY KEY,
  Name TEXT NOT NULL,
  IsDefault INTEGER NOT NULL,
  Operations TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS ServerRoleMembers (
  RoleId TEXT NOT NULL REFERENCES ServerRoles (RoleId),
  UserId INTEGER NOT NULL,
  PRIMARY KEY (RoleId, UserId)
);

CREATE TABLE IF NOT EXISTS Timelines (
  TimelineKey TEXT PRIMARY KEY,
  OwnerId INTEGER NOT NULL,
  SchemaName TEXT NOT NULL,
  DisplayName TEXT,
  UpdatedUtcTime TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS TimelineTags (
  TimelineKey TEXT NOT NULL REFERENCES Timelines (TimelineKey),
  StartTime TEXT NOT NULL,
  EndTime TEXT NOT NULL,
  Tags TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Teams (
  TeamId INTEGER PRIMARY KEY AUTOINCREMENT,
  Name TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS TeamMembers (
  TeamId INTEGER NOT NULL REFERENCES Teams (TeamId),
  UserId INTEGER NOT NULL,
  IsManager INTEGER NOT NULL,
  PRIMARY KEY (TeamId, UserId)
);

CREATE TABLE IF NOT EXISTS Leaves (
  LeaveId INTEGER PRIMARY KEY AUTOINCREMENT,
  UserId INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS LeaveTypes (
  LeaveTypeId INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE IF NOT EXISTS AnnualLeaves (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  EmployeeId INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS Notifications (
  NotificationId INTEGER PRIMARY KEY AUTOINCREMENT,
  UserId INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS TagCombinationLists (
  TagCombinationListId INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE IF NOT EXISTS Assignments (
  AssignmentId INTEGER PRIMARY KEY AUTOINCREMENT,
  UserId INTEGER NOT NULL
);

INSERT OR IGNORE INTO ServerRoles (RoleId, Name, IsDefault, Operations) VALUES
  ('Administrators', 'Administrators', 0, 'EditSettings,EditScreenshotsSettings,CreateSetup,EditTimelines,ViewUsers'),
  ('Users', 'Users', 1, '');
