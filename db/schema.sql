-- 様式５－５が読むテーブル（団体 001）。_共通_v はホストのデータベースではビュー、ここでは同じ名前の表
CREATE TABLE dbo.[mm40_団体] ([団体番号] int, [団体名] nvarchar(50));

CREATE TABLE dbo.[mm40_d001_団体被保険者データ] (
    [年度] int, [性別] int, [年齢] int, [被保険者数] int, [健診対象者数] int);

CREATE TABLE dbo.[mm40_d001_団体健診データ] (
    [年度] int, [性別] int, [年齢] int, [他の健診等の結果提出者数] int,
    [次年度受診数] int, [次年度未受診数] int, [次年度メタボ該当者数] int, [次年度メタボ予備群数] int);

CREATE TABLE dbo.[mm40_d001_共通_v] (
    [健診_健診データ番号] int, [年度] int, [健診回数] int,
    [個人_性別] int, [個人_年度末年齢] int,
    [個人_分類１] nvarchar(50), [個人_分類２] nvarchar(50), [個人_分類３] nvarchar(50),
    [階層化_ステップ４] int, [階層化_ステップ４_治療中] int, [階層化_受診勧奨] int, [メタボ_判定] int,
    [保健指導_対象者] int, [保健指導_支援レベル] int, [保健指導_実施時点コード] int,
    [保健指導_初回_実施日] datetime, [保健指導_開始日] datetime, [保健指導_評価_実施日] datetime);
