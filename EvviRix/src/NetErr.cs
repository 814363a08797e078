/*
 * Gives symbolic names to a set of integer error codes, most of them written as an offset from one
 * base value of 2100, so that a numeric code held as an int can be cast to the enum and compared
 * or printed by name. The codes fall into numeric bands with gaps between them, and related names
 * sit together inside each band. The outer class only holds the nested enum, so callers write
 * NetErr.NERR.Name. Nothing here reads or converts codes; the enum only supplies the names and
 * values.
 */
namespace EvviRix
{
    /// <summary>
    /// Has no fields, constructors or methods, so it is never needed as an instance; it only serves
    /// as a namespace-like holder for NERR.
    /// </summary>
    public class NetErr
    {
        /// <summary>
        /// With no base type given, the underlying type is int, so the largest value here (2705)
        /// fits easily. The numbering has gaps (for example 2101, 2108 and 2113 have no member), so
        /// casting such an int still gives a NERR whose ToString is the digits, and Enum.IsDefined
        /// returns false for it.
        /// </summary>
        public enum NERR
        {
            /// <summary>
            /// BASE is a real member with value 2100, so (NERR)2100 prints as BASE rather than as
            /// an error name. Changing it moves every offset member below, but not the six literal
            /// values from 2400 to 2405.
            /// </summary>
            BASE = 2100,

            /// <summary>
            /// Offsets are added at compile time, so NetNotStarted is 2100 + 2 = 2102; 2101 has no
            /// name.
            /// </summary>
            NetNotStarted = (BASE + 2),
            UnknownServer = (BASE + 3),
            ShareMem = (BASE + 4),
            NoNetworkResource = (BASE + 5),
            RemoteOnly = (BASE + 6),
            DevNotRedirected = (BASE + 7),
            /// <summary>
            /// The offsets jump from 7 to 14 here, so ServerNotStarted is 2114 and 2108 through
            /// 2113 stay unnamed.
            /// </summary>
            ServerNotStarted = (BASE + 14),
            ItemNotFound = (BASE + 15),
            UnknownDevDir = (BASE + 16),
            RedirectedPath = (BASE + 17),
            DuplicateShare = (BASE + 18),
            NoRoom = (BASE + 19),
            TooManyItems = (BASE + 21),
            InvalidMaxUsers = (BASE + 22),
            BufTooSmall = (BASE + 23),
            RemoteErr = (BASE + 27),
            /// <summary>
            /// LanmanIniError is 2131; offsets 28 to 30 are skipped before it.
            /// </summary>
            LanmanIniError = (BASE + 31),
            NetworkError = (BASE + 36),
            WkstaInconsistentState = (BASE + 37),
            WkstaNotStarted = (BASE + 38),
            BrowserNotStarted = (BASE + 39),
            InternalError = (BASE + 40),
            BadTransactConfig = (BASE + 41),
            InvalidAPI = (BASE + 42),
            BadEventName = (BASE + 43),
            DupNameReboot = (BASE + 44),

            /// <summary>
            /// After the skipped offset 45, this group starts at 2146; CfgParamNotFound is 2147 and
            /// LineTooLong is 2149 because offset 48 is skipped.
            /// </summary>
            CfgCompNotFound = (BASE + 46),
            CfgParamNotFound = (BASE + 47),
            LineTooLong = (BASE + 49),
            /// <summary>
            /// This run from 2150 to 2168 names queue, job and destination states; the Q and Dest
            /// prefixes are used as they stand.
            /// </summary>
            QNotFound = (BASE + 50),
            JobNotFound = (BASE + 51),
            DestNotFound = (BASE + 52),
            DestExists = (BASE + 53),
            QExists = (BASE + 54),
            QNoRoom = (BASE + 55),
            JobNoRoom = (BASE + 56),
            DestNoRoom = (BASE + 57),
            DestIdle = (BASE + 58),
            DestInvalidOp = (BASE + 59),
            ProcNoRespond = (BASE + 60),
            SpoolerNotLoaded = (BASE + 61),
            DestInvalidState = (BASE + 62),
            QInvalidState = (BASE + 63),
            JobInvalidState = (BASE + 64),
            SpoolNoMemory = (BASE + 65),
            DriverNotFound = (BASE + 66),
            DataTypeInvalid = (BASE + 67),
            ProcNotFound = (BASE + 68),

            /// <summary>
            /// The service-control group runs without gaps from 2180 to 2194.
            /// </summary>
            ServiceTableLocked = (BASE + 80),
            ServiceTableFull = (BASE + 81),
            ServiceInstalled = (BASE + 82),
            ServiceEntryLocked = (BASE + 83),
            ServiceNotInstalled = (BASE + 84),
            BadServiceName = (BASE + 85),
            ServiceCtlTimeout = (BASE + 86),
            ServiceCtlBusy = (BASE + 87),
            BadServiceProgName = (BASE + 88),
            ServiceNotCtrl = (BASE + 89),
            ServiceKillProc = (BASE + 90),
            ServiceCtlNotValid = (BASE + 91),
            NotInDispatchTbl = (BASE + 92),
            BadControlRecv = (BASE + 93),
            ServiceNotStarting = (BASE + 94),

            /// <summary>
            /// The logon group starts at 2200; the four UnableTo... members keep distinct values
            /// 2204 to 2207, one for each _W and _F pair member.
            /// </summary>
            AlreadyLoggedOn = (BASE + 100),
            NotLoggedOn = (BASE + 101),
            BadUsername = (BASE + 102),
            BadPassword = (BASE + 103),
            UnableToAddName_W = (BASE + 104),
            UnableToAddName_F = (BASE + 105),
            UnableToDelName_W = (BASE + 106),
            UnableToDelName_F = (BASE + 107),

            /// <summary>
            /// Offset 108 is skipped, so LogonsPaused is 2209; offset 113 is skipped too, so
            /// StandaloneLogon is 2214.
            /// </summary>
            LogonsPaused = (BASE + 109),
            LogonServerConflict = (BASE + 110),
            LogonNoUserPath = (BASE + 111),
            LogonScriptError = (BASE + 112),
            StandaloneLogon = (BASE + 114),
            LogonServerNotFound = (BASE + 115),
            LogonDomainExists = (BASE + 116),
            NonValidatedLogon = (BASE + 117),

            /// <summary>
            /// Offset 118 is skipped, so this group runs from 2219 up to DeviceIsShared at 2252
            /// with no further gaps.
            /// </summary>
            ACFNotFound = (BASE + 119),
            GroupNotFound = (BASE + 120),
            UserNotFound = (BASE + 121),
            ResourceNotFound = (BASE + 122),
            GroupExists = (BASE + 123),
            UserExists = (BASE + 124),
            ResourceExists = (BASE + 125),
            NotPrimary = (BASE + 126),
            ACFNotLoaded = (BASE + 127),
            ACFNoRoom = (BASE + 128),
            ACFFileIOFail = (BASE + 129),
            ACFTooManyLists = (BASE + 130),
            UserLogon = (BASE + 131),
            ACFNoParent = (BASE + 132),
            CanNotGrowSegment = (BASE + 133),
            SpeGroupOp = (BASE + 134),
            NotInCache = (BASE + 135),
            UserInGroup = (BASE + 136),
            UserNotInGroup = (BASE + 137),
            AccountUndefined = (BASE + 138),
            AccountExpired = (BASE + 139),
            InvalidWorkstation = (BASE + 140),
            InvalidLogonHours = (BASE + 141),
            PasswordExpired = (BASE + 142),
            PasswordCantChange = (BASE + 143),
            PasswordHistConflict = (BASE + 144),
            PasswordTooShort = (BASE + 145),
            PasswordTooRecent = (BASE + 146),
            InvalidDatabase = (BASE + 147),
            DatabaseUpToDate = (BASE + 148),
            SyncRequired = (BASE + 149),
            UseNotFound = (BASE + 150),
            BadAsgType = (BASE + 151),
            DeviceIsShared = (BASE + 152),

            /// <summary>
            /// The messenger name group runs from 2270 to 2289 without gaps.
            /// </summary>
            NoComputerName = (BASE + 170),
            MsgAlreadyStarted = (BASE + 171),
            MsgInitFailed = (BASE + 172),
            NameNotFound = (BASE + 173),
            AlreadyForwarded = (BASE + 174),
            AddForwarded = (BASE + 175),
            AlreadyExists = (BASE + 176),
            TooManyNames = (BASE + 177),
            DelComputerName = (BASE + 178),
            LocalForward = (BASE + 179),
            GrpMsgProcessor = (BASE + 180),
            PausedRemote = (BASE + 181),
            BadReceive = (BASE + 182),
            NameInUse = (BASE + 183),
            MsgNotStarted = (BASE + 184),
            NotLocalName = (BASE + 185),
            NoForwardName = (BASE + 186),
            RemoteFull = (BASE + 187),
            NameNotForwarded = (BASE + 188),
            TruncatedBroadcast = (BASE + 189),

            /// <summary>
            /// Offsets 190 to 193 and 196 are skipped, so values here are 2294, 2295 and then 2297
            /// to 2300.
            /// </summary>
            InvalidDevice = (BASE + 194),
            WriteFault = (BASE + 195),
            DuplicateName = (BASE + 197),
            DeleteLater = (BASE + 198),
            IncompleteDel = (BASE + 199),
            MultipleNets = (BASE + 200),

            /// <summary>
            /// NetNameNotFound is 2310; ClientNameNotFound follows at 2312 and 2313 is unnamed.
            /// </summary>
            NetNameNotFound = (BASE + 210),
            DeviceNotShared = (BASE + 211),

            ClientNameNotFound = (BASE + 212),
            FileIdNotFound = (BASE + 214),
            ExecFailure = (BASE + 215),
            TmpFile = (BASE + 216),
            TooMuchData = (BASE + 217),
            DeviceShareConflict = (BASE + 218),
            BrowserTableIncomplete = (BASE + 219),
            NotLocalDomain = (BASE + 220),
            IsDfsShare = (BASE + 221),

            /// <summary>
            /// The device group starts at 2331; 2336 and 2339 are skipped, and CommDevInUse ends it
            /// at 2343.
            /// </summary>
            DevInvalidOpCode = (BASE + 231),
            DevNotFound = (BASE + 232),
            DevNotOpen = (BASE + 233),
            BadQueueDevString = (BASE + 234),
            BadQueuePriority = (BASE + 235),
            NoCommDevs = (BASE + 237),
            QueueNotFound = (BASE + 238),
            BadDevString = (BASE + 240),
            BadDev = (BASE + 241),
            InUseBySpooler = (BASE + 242),
            CommDevInUse = (BASE + 243),

            /// <summary>
            /// Single members sit alone in their ranges: InvalidComputer 2351, MaxLenExceeded 2354,
            /// BadComponent 2356, CantType 2357, TooManyEntries 2362.
            /// </summary>
            InvalidComputer = (BASE + 251),

            MaxLenExceeded = (BASE + 254),

            BadComponent = (BASE + 256),
            CantType = (BASE + 257),

            TooManyEntries = (BASE + 262),

            /// <summary>
            /// The profile group covers 2370 to 2375, and the log group that follows covers 2377 to
            /// 2379.
            /// </summary>
            ProfileFileTooBig = (BASE + 270),
            ProfileOffset = (BASE + 271),
            ProfileCleanup = (BASE + 272),
            ProfileUnknownCmd = (BASE + 273),
            ProfileLoadErr = (BASE + 274),
            ProfileSaveErr = (BASE + 275),

            LogOverflow = (BASE + 277),
            LogFileChanged = (BASE + 278),
            LogFileCorrupt = (BASE + 279),

            /// <summary>
            /// SourceIsDir through DifferentServers take 2380 to 2383; RunSrvPaused, ErrCommRunSrv,
            /// ErrorExecingGhost and ShareNotFound then take 2385, 2389, 2391 and 2392.
            /// </summary>
            SourceIsDir = (BASE + 280),
            BadSource = (BASE + 281),
            BadDest = (BASE + 282),
            DifferentServers = (BASE + 283),

            RunSrvPaused = (BASE + 285),

            ErrCommRunSrv = (BASE + 289),

            ErrorExecingGhost = (BASE + 291),
            ShareNotFound = (BASE + 292),

            /// <summary>
            /// These six are plain literals rather than offsets; 2400 equals BASE + 300, so today
            /// they line up with the offset scheme, but they would not move if BASE changed.
            /// </summary>
            InvalidLana = 2400,

            OpenFiles = 2401,
            ActiveConns = 2402,
            BadPasswordCore = 2403,
            DevInUse = 2404,
            LocalDrive = 2405,

            /// <summary>
            /// Offsets resume here: AlertExists is 2100 + 330 = 2430, after the literal run that
            /// ends at 2405.
            /// </summary>
            AlertExists = (BASE + 330),
            TooManyAlerts = (BASE + 331),
            NoSuchAlert = (BASE + 332),
            BadRecipient = (BASE + 333),
            AcctLimitExceeded = (BASE + 334),

            /// <summary>
            /// InvalidLogSeek stands alone at 2440.
            /// </summary>
            InvalidLogSeek = (BASE + 340),

            /// <summary>
            /// The UAS and domain controller group runs from 2450 to 2458.
            /// </summary>
            BadUasConfig = (BASE + 350),
            InvalidUASOp = (BASE + 351),
            LastAdmin = (BASE + 352),
            DCNotFound = (BASE + 353),
            LogonTrackingError = (BASE + 354),
            NetlogonNotStarted = (BASE + 355),
            CanNotGrowUASFile = (BASE + 356),
            TimeDiffAtDC = (BASE + 357),
            PasswordMismatch = (BASE + 358),

            /// <summary>
            /// Session and connection limits take 2460 to 2467, and TryDownLevel follows alone at
            /// 2470.
            /// </summary>
            NoSuchServer = (BASE + 360),
            NoSuchSession = (BASE + 361),
            NoSuchConnection = (BASE + 362),
            TooManyServers = (BASE + 363),
            TooManySessions = (BASE + 364),
            TooManyConnections = (BASE + 365),
            TooManyFiles = (BASE + 366),
            NoAlternateServers = (BASE + 367),

            TryDownLevel = (BASE + 370),

            /// <summary>
            /// The UPS group runs from 2480 to 2484.
            /// </summary>
            UPSDriverNotStarted = (BASE + 380),
            UPSInvalidConfig = (BASE + 381),
            UPSInvalidCommPort = (BASE + 382),
            UPSSignalAsserted = (BASE + 383),
            UPSShutdownFailed = (BASE + 384),

            /// <summary>
            /// This group runs without gaps from 2500 to 2519.
            /// </summary>
            BadDosRetCode = (BASE + 400),
            ProgNeedsExtraMem = (BASE + 401),
            BadDosFunction = (BASE + 402),
            RemoteBootFailed = (BASE + 403),
            BadFileCheckSum = (BASE + 404),
            NoRplBootSystem = (BASE + 405),
            RplLoadrNetBiosErr = (BASE + 406),
            RplLoadrDiskErr = (BASE + 407),
            ImageParamErr = (BASE + 408),
            TooManyImageParams = (BASE + 409),
            NonDosFloppyUsed = (BASE + 410),
            RplBootRestart = (BASE + 411),
            RplSrvrCallFailed = (BASE + 412),
            CantConnectRplSrvr = (BASE + 413),
            CantOpenImageFile = (BASE + 414),
            CallingRplSrvr = (BASE + 415),
            StartingRplBoot = (BASE + 416),
            RplBootServiceTerm = (BASE + 417),
            RplBootStartFailed = (BASE + 418),
            /// <summary>
            /// RPL_CONNECTED is 2519, the last member before the jump to 2550.
            /// </summary>
            RPL_CONNECTED = (BASE + 419),

            /// <summary>
            /// BrowserConfiguredToNotRun is 2550, with no neighbours on either side.
            /// </summary>
            BrowserConfiguredToNotRun = (BASE + 450),

            /// <summary>
            /// The Rpl group runs without gaps from 2610 to 2641.
            /// </summary>
            RplNoAdaptersStarted = (BASE + 510),
            RplBadRegistry = (BASE + 511),
            RplBadDatabase = (BASE + 512),
            RplRplfilesShare = (BASE + 513),
            RplNotRplServer = (BASE + 514),
            RplCannotEnum = (BASE + 515),
            RplWkstaInfoCorrupted = (BASE + 516),
            RplWkstaNotFound = (BASE + 517),
            RplWkstaNameUnavailable = (BASE + 518),
            RplProfileInfoCorrupted = (BASE + 519),
            RplProfileNotFound = (BASE + 520),
            RplProfileNameUnavailable = (BASE + 521),
            RplProfileNotEmpty = (BASE + 522),
            RplConfigInfoCorrupted = (BASE + 523),
            RplConfigNotFound = (BASE + 524),
            RplAdapterInfoCorrupted = (BASE + 525),
            RplInternal = (BASE + 526),
            RplVendorInfoCorrupted = (BASE + 527),
            RplBootInfoCorrupted = (BASE + 528),
            RplWkstaNeedsUserAcct = (BASE + 529),
            RplNeedsRPLUSERAcct = (BASE + 530),
            RplBootNotFound = (BASE + 531),
            RplIncompatibleProfile = (BASE + 532),
            RplAdapterNameUnavailable = (BASE + 533),
            RplConfigNotEmpty = (BASE + 534),
            RplBootInUse = (BASE + 535),
            RplBackupDatabase = (BASE + 536),
            RplAdapterNotFound = (BASE + 537),
            RplVendorNotFound = (BASE + 538),
            RplVendorNameUnavailable = (BASE + 539),
            RplBootNameUnavailable = (BASE + 540),
            RplConfigNameUnavailable = (BASE + 541),

            /// <summary>
            /// The Dfs group runs from 2660 to 2683 without gaps.
            /// </summary>
            DfsInternalCorruption = (BASE + 560),
            DfsVolumeDataCorrupt = (BASE + 561),
            DfsNoSuchVolume = (BASE + 562),
            DfsVolumeAlreadyExists = (BASE + 563),
            DfsAlreadyShared = (BASE + 564),
            DfsNoSuchShare = (BASE + 565),
            DfsNotALeafVolume = (BASE + 566),
            DfsLeafVolume = (BASE + 567),
            DfsVolumeHasMultipleServers = (BASE + 568),
            DfsCantCreateJunctionPoint = (BASE + 569),
            DfsServerNotDfsAware = (BASE + 570),
            DfsBadRenamePath = (BASE + 571),
            DfsVolumeIsOffline = (BASE + 572),
            DfsNoSuchServer = (BASE + 573),
            DfsCyclicalName = (BASE + 574),
            DfsNotSupportedInServerDfs = (BASE + 575),
            DfsDuplicateService = (BASE + 576),
            DfsCantRemoveLastServerShare = (BASE + 577),
            DfsVolumeIsInterDfs = (BASE + 578),

            DfsInconsistent = (BASE + 579),
            DfsServerUpgraded = (BASE + 580),
            DfsDataIsIdentical = (BASE + 581),
            DfsCantRemoveDfsRoot = (BASE + 582),
            DfsChildOrParentInDfs = (BASE + 583),
            /// <summary>
            /// Offsets 584 to 589 are skipped, so DfsInternalError is 2690, directly before the
            /// setup group.
            /// </summary>
            DfsInternalError = (BASE + 590),

            /// <summary>
            /// The setup and join group takes 2691 to 2698.
            /// </summary>
            SetupAlreadyJoined = (BASE + 591),
            SetupNotJoined = (BASE + 592),
            SetupDomainController = (BASE + 593),
            DefaultJoinRequired = (BASE + 594),
            InvalidWorkgroupName = (BASE + 595),
            NameUsesIncompatibleCodePage = (BASE + 596),
            ComputerAccountNotFound = (BASE + 597),
            PersonalSku = (BASE + 598),
            /// <summary>
            /// Offsets 599 and 600 are skipped, so PasswordMustChange is 2701 and
            /// PasswordFilterError, at 2705, is the largest value in the enum.
            /// </summary>
            PasswordMustChange = (BASE + 601),
            AccountLockedOut = (BASE + 602),
            PasswordTooLong = (BASE + 603),
            PasswordNotComplexEnough = (BASE + 604),
            PasswordFilterError = (BASE + 605),
        };

    }
}
